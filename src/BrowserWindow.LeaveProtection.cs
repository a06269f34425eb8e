/*
 * Decides whether the window may leave its current page, and offers a settings dialog whose reload
 * and quit actions use that check. MayLeave captures the WebView2 core, navigationCount and Source
 * before reading page work state, then refuses if any of them changed during the await. A changed
 * value means a navigation or view rebuild happened meanwhile. Reload and Back both rely on this
 * gate, and Back first lets an in-page editor script dismiss itself.
 */
using System; using System.Collections.Generic; using System.Diagnostics; using System.IO; using System.Linq; using System.Text; using System.Text.RegularExpressions; using System.Threading.Tasks; using System.Windows; using System.Windows.Controls; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using Microsoft.Web.WebView2.Core; using Microsoft.Web.WebView2.Wpf;

namespace Sollenia.SharedUi {
 internal sealed partial class BrowserWindow : Window {
  async void Exit(object s,RoutedEventArgs e){await ExitApplication();}
  /// <summary>
  /// Each toggle saves preferences immediately. A missing key reads as false, so the checkbox
  /// starts unchecked. Turning notifications off also clears the queue.
  /// </summary>
  void Settings(object s,RoutedEventArgs e){Window w=new Window{Title="Налаштування Своїх",Owner=this,Width=390,SizeToContent=SizeToContent.Height,WindowStartupLocation=WindowStartupLocation.CenterOwner,ResizeMode=ResizeMode.NoResize};StackPanel r=new StackPanel{Margin=new Thickness(16)};CheckBox notify=new CheckBox{Content="Дозволяти тихі лаконічні сповіщення про нові обʼєкти"};CheckBox previews=new CheckBox{Content="Показувати короткий текст у тиху хвилинну перевірку"};preferences.Permissions.TryGetValue("host.notifications",out bool allowNotifications);notify.IsChecked=allowNotifications;preferences.Permissions.TryGetValue("host.notificationPreviews",out bool allowPreviews);previews.IsChecked=allowPreviews;r.Children.Add(notify);r.Children.Add(previews);r.Children.Add(new TextBlock{Text="Дистанційний вилов і відео в це повідомлення не входять. Перевірка точно 60 секунд; сповіщення мовчазні, без звуку, пітару і фокусу.",Margin=new Thickness(0,16,0,18),TextWrapping=TextWrapping.Wrap,Foreground=new SolidColorBrush(Color.FromRgb(90,90,90))});RoutedEventHandler notifyChanged=(x,y)=>{preferences.Permissions["host.notifications"]=notify.IsChecked==true;preferences.Save();PublishNotificationState();if(!NotificationsEnabled)ClearNotificationQueue();};notify.Checked+=notifyChanged;notify.Unchecked+=notifyChanged;RoutedEventHandler previewsChanged=(x,y)=>{preferences.Permissions["host.notificationPreviews"]=previews.IsChecked==true;preferences.Save();};previews.Checked+=previewsChanged;previews.Unchecked+=previewsChanged;
   // The dialog closes before the await. Ready is tested again afterwards because the view may
   // have gone while the confirmation was open.
   Button reload=new Button{Content="Перезавантажити сторінку",Padding=new Thickness(20,6,20,6),Margin=new Thickness(0,0,0,8)};r.Children.Add(reload);reload.Click+=async(x,y)=>{w.Close();if(Ready&&await MayLeave()&&Ready)view.Reload();};
   // Only keys prefixed with the origin and "|" are removed. For example, "O|camera" goes but
   // "host.notifications" stays. ToArray snapshots the keys because removing while enumerating the
   // live collection would throw.
   Button reset=new Button{Content="Скинути дозволи сайту",Padding=new Thickness(20,6,20,6),Margin=new Thickness(0,0,0,8)};r.Children.Add(reset);reset.Click+=(x,y)=>{string[] keys=preferences.Permissions.Keys.Where(k=>k.StartsWith(Policy.Origin+"|")).ToArray();foreach(string key in keys)preferences.Permissions.Remove(key);if(preferences.Save()){status.Text="Рішення про дозволи скинуто. Вже активну камеру чи мікрофон зупиніть на сторінці.";w.Close();}else MessageBox.Show(w,"Не вдалося зберегти налаштування.");};
   Button quit=new Button{Content="Закрити застосунок",Padding=new Thickness(20,6,20,6),Margin=new Thickness(0,0,0,8)};r.Children.Add(quit);quit.Click+=async(x,y)=>{w.Close();await ExitApplication();};
   Button ok=new Button{Content="OK",Padding=new Thickness(20,6,20,6),IsDefault=true,IsCancel=true};r.Children.Add(ok);ok.Click+=(x,y)=>w.Close();w.Content=r;w.ShowDialog();}
  private async Task<bool> MayLeave(bool navigating=true,string expectedSource=null,string expectedDocumentId=null){ CoreWebView2 core=Ready?view.CoreWebView2:null; int instance=navigationCount; string source=core==null?"":core.Source; PageWorkState state=await ReadPageWork();
    // A mismatch here means the page changed while its state was being read, so the stale answer
    // is not trusted.
    if(core!=null && (!Ready || instance!=navigationCount || !object.ReferenceEquals(core,view.CoreWebView2) || core.Source!=source)) return false;
    // Back passes the source and document it saw, so a different document cannot be approved.
    if(expectedSource!=null && (source!=expectedSource || state.DocumentId!=expectedDocumentId)) return false;
    if(state.Busy){ if(!qa) MessageBox.Show(this,"Зачекайте, поки редактор завершить поточну дію. Після цього можна перейти або вийти.","Збереження змін",MessageBoxButton.OK,MessageBoxImage.Asterisk); return false; }
    bool otherDirty=state.OtherDirty || NotificationHasDraft(true);
    // For exit, or when no editor is active, a clean page passes without prompting. Any dirty
    // work, including the editor's, needs confirmation.
    if(!navigating || !state.EditorActive) return !(otherDirty || state.EditorDirty) || ConfirmLeave();
    if(otherDirty && !ConfirmLeave()) return false;
    // In qa mode a dirty editor is refused outright instead of being handed to the editor script.
    if(qa && state.EditorDirty) return false;
    // Only the exact string "true" allows leaving. Identity is rechecked after the script, and any
    // exception means refusal.
    try{ bool allowed=await core.ExecuteScriptAsync(BindHomeEditorScript(HomeEditorMayLeaveScript,source,state.DocumentId))=="true"; return allowed && Ready && instance==navigationCount && object.ReferenceEquals(core,view.CoreWebView2) && core.Source==source; }catch{ return false; } }
  /// <summary>
  /// A broken page skips MayLeave because it cannot be queried. Direct renderer recovery is tried
  /// once: the flag is cleared first, and failure falls through to a full reinitialization with
  /// environment reset.
  /// </summary>
  private async Task Reload(){ if(initializing||disposed)return; if(broken||await MayLeave()){ string target=Policy.Trusted(failedTarget)?failedTarget:lastGood; if(broken && rendererRecovery && view!=null && view.CoreWebView2!=null){ rendererRecovery=false; try{broken=false;UpdateButtons();view.CoreWebView2.Navigate(Policy.Trusted(target)?target:"https://portal.example/");return;}catch{broken=true;} } if(broken || view==null || view.CoreWebView2==null){ environment=null; await Initialize(false); } if(Ready)view.CoreWebView2.Navigate(Policy.Trusted(target)?target:"https://portal.example/"); } }
  private async Task<bool> HasUnsavedWork(){ return await Dirty(); }
  private async Task<bool> MayLeaveWithoutNavigating(){ return await MayLeave(false); }
  private async Task Back(){ if(Ready && Policy.Trusted(view.CoreWebView2.Source)){ var journey=view.CoreWebView2; int instance=navigationCount; string expected=journey.Source; var state=await ReadPageWork().ConfigureAwait(true);
    if(state.DocumentId!=null && Ready && instance==navigationCount && object.ReferenceEquals(journey,view.CoreWebView2) && journey.Source==expected){
      // Any result other than "false", or an exception, means the editor handled the request, so
      // nothing navigates.
      try{ string outcome=await journey.ExecuteScriptAsync(BindHomeEditorScript(HomeEditorDismissScript,expected,state.DocumentId)).ConfigureAwait(true); if(outcome!="false") return; }catch{ return; }
      // Every condition is tested both before and after MayLeave, because the awaited confirmation
      // can outlive this page.
      if(Ready && instance==navigationCount && object.ReferenceEquals(journey,view.CoreWebView2) && journey.Source==expected && journey.CanGoBack && await MayLeave(true,expected,state.DocumentId).ConfigureAwait(true)==true && Ready && instance==navigationCount && object.ReferenceEquals(journey,view.CoreWebView2) && journey.Source==expected && journey.CanGoBack) journey.GoBack();
    } } }
  /// <summary>
  /// Exiting DOM fullscreen may fail silently. The window's own fullscreen is cleared regardless.
  /// </summary>
  async void FullScreenClick(object s,RoutedEventArgs e){ if(Ready && view.CoreWebView2.ContainsFullScreenElement){ try{ await view.CoreWebView2.ExecuteScriptAsync("if(document.fullscreenElement)document.exitFullscreen()"); }catch{} } SetFullscreen(false); }
  private async Task RunQa(){ await Native314Qa.Run(this); }
 }
}
