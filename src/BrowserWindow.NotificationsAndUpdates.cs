/*
 * Shows desktop notification cards for the browser window and runs background update checks.
 * Queued items are drained by ShowNextNotification into PrepareNotification, which acknowledges
 * stale items back to the page script and passes current ones to DisplayUnlessReading. Shown cards
 * live in visibleNotifications and are swept each second by one shared timer that closes them
 * through FinishNotification. Update checks run every four hours, plus once soon after setup, and
 * UpdateText pushes their state to the settings dialog controls while that dialog is open. The Qa
 * members expose fullscreen, tray and synthetic-notification hooks, with WaitQa polling a
 * condition and SaveCard rendering a card to PNG.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms=System.Windows.Forms;
using WinInterop=System.Windows.Interop;
using Drawing=System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow:Window
{
    /// <summary>
    /// An item is current only when the window is live and ready, a call item has not been
    /// dismissed for its account and id, and its Epoch matches notificationGeneration. It must also
    /// be before ExpiresUtc and no older than 120 s for calls or 600 s otherwise. Non-test items
    /// must belong to notificationAccount with a session seen within 20 s. For example, a message
    /// created 700 s ago fails even if ExpiresUtc is later.
    /// </summary>
    private bool CurrentNotification(NotificationItem item)
    {
        return !disposed&&Ready&&(!string.Equals(item.Kind,"call",StringComparison.Ordinal)||!incomingCallDismissals.Contains(item.Account,item.Id))&&
               item.Epoch==notificationGeneration&&DateTime.UtcNow.CompareTo(item.ExpiresUtc)<0&&
               (DateTime.UtcNow-item.CreatedUtc).TotalSeconds<=(string.Equals(item.Kind,"call",StringComparison.Ordinal)?120:600)&&
               (item.Test||(item.Account==notificationAccount&&(DateTime.UtcNow-lastSessionUtc).TotalSeconds<=20));
    }
    private void ShowNextNotification()
    {
        // The showNextRunning flag stops reentrant draining: a stale item handled while not Ready
        // calls ShowNextNotification synchronously from inside the loop, and that call returns at
        // once.
        if(showNextRunning||disposed||!NotificationsEnabled||!Ready){return;}
        showNextRunning=true;
        try
        {
            // PrepareNotification is async void and is not awaited, so the queue empties in one
            // pass and stale items finish their acknowledgement later.
            while(pendingNotifications.Count>0){PrepareNotification(pendingNotifications.Dequeue());}
        }finally{showNextRunning=false;}
    }
    private async void PrepareNotification(NotificationItem item)
    {
        if(!CurrentNotification(item))
        {
            // The acknowledgement point is AcknowledgedThrough when nonzero, else ResultId when
            // positive, else DocumentId. For example, 0, 0 and DocumentId 57 acknowledge through
            // 57.
            object through=item.AcknowledgedThrough==0?(item.ResultId>0?item.ResultId:item.DocumentId):item.AcknowledgedThrough;
            // The guard makes this a no-op on pages without SolleniaDesktopAck; the values are
            // embedded as JSON literals.
            if(Ready){await view.ExecuteScriptAsync("window.SolleniaDesktopAck&&window.SolleniaDesktopAck("+JsonValue(item.Kind)+","+JsonValue(item.DocumentId)+","+JsonValue(through)+")");}
            // Draining is retried after the acknowledgement so that items queued during the await
            // are not left waiting.
            ShowNextNotification();
            return;
        }
        if(disposed){return;}
        DisplayUnlessReading(item);
    }
    private void DisplayNotification(NotificationItem item)
    {
        // In QA mode, cards appear only after QaSyntheticNotification has set QaAllowSynthetic.
        if(qa&&!QaAllowSynthetic){return;}
        // All cards share one stack window, which is recreated once it has been closed.
        if(notificationStack==null||notificationStack.IsClosed){notificationStack=new DesktopNotificationStack();}
        DesktopNotificationCard card=new DesktopNotificationCard(item,item.Test||NotificationPreviews);
        visibleNotifications.Add(card);
        card.OpenRequested=delegate{return ActivateNotification(card.Item);};
        card.ActionRequested=delegate(string action,string text){return PerformNotificationAction(card.Item,action,text);};
        card.Loaded+=delegate{QaNotificationsShown++;};
        // Closing a card by any route runs FinishNotification, which keeps the list and the timer
        // in step.
        card.Closed+=delegate{FinishNotification(card,item);};
        card.Show(notificationStack);
        StartNotificationTimer();
    }
    private void StartNotificationTimer()
    {
        // Only one sweep timer exists; FinishNotification drops it when the last card goes, and
        // the next display creates a new one.
        if(notificationTimer!=null){return;}
        notificationTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        notificationTimer.Tick+=delegate{
            // The list is copied first because FinishNotification removes cards during this loop.
            DesktopNotificationCard[] cards=visibleNotifications.ToArray();
            for(int i=0;i<cards.Length;i++)
            {
                DesktopNotificationCard card=cards[i];
                NotificationItem item=card.Item;
                bool isCall=string.Equals(item.Kind,"call",StringComparison.Ordinal);
                bool expired=DateTime.UtcNow.CompareTo(item.ExpiresUtc)>=0;
                // Only exposed ticks count toward the 45 s limit.
                if(card.IsExposed){card.VisibleSeconds++;}
                // Any card closes once it passes ExpiresUtc. Non-call cards also close after 45
                // exposed seconds unless they hold a draft, are under the mouse or have keyboard
                // focus.
                if(expired||(!isCall&&card.VisibleSeconds>=45&&!card.HasDraft&&!card.IsMouseOver&&!card.IsKeyboardFocusWithin))
                {
                    FinishNotification(card,item);
                }
            }
        };
        notificationTimer.Start();
    }
    private async Task<bool> VerifyNotificationIdentity(string account)
    {
        if(!Ready){return false;}
        try
        {
            // The fetch runs inside the page, so it uses the page's session.
            string raw=await BoundedConversationRead(view.ExecuteScriptAsync("fetch('/index.php?p=api&act=mobile_account',{headers:{'Accept':'application/json'}}).then(r=>r.text())"));
            // ExecuteScriptAsync returns the script result JSON-encoded, so the response text
            // comes back as a JSON string literal and must be deserialized twice.
            Dictionary<string,object> data=raw==null?null:Json.Deserialize(Json.Deserialize(raw) as string) as Dictionary<string,object>;
            // Authenticated holds only when the response says so and its serial equals account by
            // ordinal comparison; missing keys yield false.
            NotificationSessionIdentity identity=data==null?new NotificationSessionIdentity(false,""):new NotificationSessionIdentity(Convert.ToBoolean(data.ContainsKey("authenticated")?data["authenticated"]:null)&&
                                                 string.Equals(data.ContainsKey("serial")?data["serial"] as string:null,account,StringComparison.Ordinal),
                                                 data.ContainsKey("serial")?data["serial"] as string:null);
            return identity.Authenticated;
        }catch{return false;}
    }
    /// <summary>
    /// This can run twice for one card, once from the timer and once from its Closed event. The
    /// second run finds nothing to remove, and the IsClosed check skips a second Close.
    /// </summary>
    private void FinishNotification(DesktopNotificationCard card,NotificationItem item)
    {
        if(card!=null)
        {
            visibleNotifications.Remove(card);
            if(!card.IsClosed){card.Close();}
        }
        if(visibleNotifications.Count==0)
        {
            if(notificationTimer!=null){notificationTimer.Stop();notificationTimer=null;}
        }
    }
    private void TestNotification()
    {
        if(popup){return;}
        // Test=true skips the account and session check and forces the preview flag. Using the
        // current generation lets the item pass the Epoch check.
        pendingNotifications.Enqueue(new NotificationItem{Test=true,Account="",Id="test:"+System.Guid.NewGuid().ToString("N"),Title="Свої у Європі · тест",Body="Панель сповіщень Windows працює. Тут видно відправника й текст повідомлення.",Url=Policy.AfterLogin,Epoch=notificationGeneration});
        ShowNextNotification();
    }
    private void DisposeDesktop()
    {
        InvalidateNotifications();
        if(notificationStack!=null){notificationStack.Close();}
        if(pollTimer!=null){pollTimer.Stop();}
        if(tray!=null){tray.Visible=false;tray.Dispose();}
        if(trayMenu!=null){trayMenu.Dispose();}
    }
    internal void QaFullscreen(bool value)
    {
        manualFullscreen=value;
        SetFullscreen(value);
    }
    internal bool QaFullscreenActive{get{return fullscreen&&toolbarChrome.Visibility==Visibility.Collapsed&&status.Visibility==Visibility.Collapsed;}}
    internal void QaHideToTray(){Close();}
    internal void QaRestore(){RestoreWindow();}
    internal bool QaTrayVisible{get{return tray!=null&&tray.Visible;}}
    internal void QaSyntheticNotification()
    {
        QaAllowSynthetic=true;
        TestNotification();
    }
    private void SetupUpdates()
    {
        // Popup and QA windows never schedule update checks.
        if(popup||qa){return;}
        updateTimer=new DispatcherTimer{Interval=TimeSpan.FromHours(4)};
        updateTimer.Tick+=async delegate{
            await CheckForUpdates(false);
        };
        updateTimer.Start();
        // The first check is queued on the dispatcher rather than waiting four hours.
        Dispatcher.BeginInvoke(new Action(async delegate{await CheckForUpdates(false);}));
    }
    private void UpdateText(string message,string state=null)
    {
        updateText=message;
        if(state!=null){updateState=state;}
        PublishUpdateState();
        // The last-check line appears only after a check has run; MinValue means none has.
        if(updateDetails!=null){updateDetails.Text="Версія 3.1.14\n"+message+(updateLastCheck==DateTime.MinValue?"":"\nОстання перевірка: "+updateLastCheck.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));}
        if(updateCheckButton!=null){updateCheckButton.IsEnabled=!updateChecking&&!updateApplying;}
        // Apply is shown only when a release is ready, and both buttons stay disabled while
        // checking or applying.
        if(updateApplyButton!=null){updateApplyButton.Visibility=updateReady==null?Visibility.Collapsed:Visibility.Visible;updateApplyButton.IsEnabled=!updateChecking&&!updateApplying;}
    }
    private void AddUpdateSettings(StackPanel box,Window dialog)
    {
        if(popup){return;}
        box.Children.Add(new TextBlock{Text="Оновлення застосунку",FontSize=17,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,16,0,8)});
        updateDetails=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
        box.Children.Add(updateDetails);
        box.Children.Add(new TextBlock{Text="Автоматична перевірка при запуску, вході в акаунт та кожні 4 години. Оновлення завантажуються у фоні; розмови й незбережені дані не перериваються.",TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,0,0,10)});
        updateCheckButton=Tool("Перевірити оновлення",async delegate{await CheckForUpdates(true);});
        // InstallReadyUpdateOnExit waits until no call or unsaved data is open, then exits; the
        // verified installer starts on exit.
        box.Children.Add(updateCheckButton);updateApplyButton=Tool("Установити й перезапустити",delegate{InstallReadyUpdateOnExit(dialog);});
        updateApplyButton.Margin=new Thickness(3,8,3,0);
        box.Children.Add(updateApplyButton);
        // Clearing these references on dialog close makes UpdateText stop writing to controls that
        // are gone.
        dialog.Closed+=delegate{updateDetails=null;updateCheckButton=null;updateApplyButton=null;};
        UpdateText(updateText);
    }
    private async Task<bool> UpdateWorkIsSafe()
    {
        if(!Ready)return true;
        // The page counts as busy when a .msg element exists or the body text matches the pattern.
        string raw=await BoundedConversationRead(view.ExecuteScriptAsync("(function(){var text=document.body.innerText||'';return (document.querySelector('.msg')||/телефон|connecting|дзвінку/.test(text))?'busy':'idle';})()"));
        // The result arrives JSON-encoded, hence the quoted comparison; a null or any other result
        // counts as unsafe, while a page that is not Ready counts as safe.
        return string.Equals(raw,"\"idle\"",StringComparison.Ordinal);
    }
    private async Task<bool> ApplyUpdateOnExit()
    {
        WindowsRelease release=updateReady;
        // Returns false when no release is ready.
        if(release==null)return false;
        // RunWindowsUpdateAsync verifies the package again and starts the installer with this process id.
        return await RunWindowsUpdateAsync();
    }
    private void DisposeUpdates()
    {
        if(updateTimer!=null){updateTimer.Stop();}
        // Cancelling updateLifetime signals any update work that observes that token to stop.
        if(!updateLifetime.IsCancellationRequested){updateLifetime.Cancel();}
    }
    private Task WaitQa(Func<bool> condition,int limit=5000)
    {
        var done=new ManualResetEvent(false);
        // The condition is polled every 50 ms on the dispatcher thread. The returned task ends
        // when the condition holds or after limit milliseconds, whichever comes first.
        // The polling stops then too.
        Dispatcher.BeginInvoke(new Action(delegate{var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(50)};var watch=Stopwatch.StartNew();timer.Tick+=delegate{if(condition()){timer.Stop();done.Set();}else if(watch.ElapsedMilliseconds>=limit){timer.Stop();}};timer.Start();}));
        // The task blocks a pool thread on the event for up to limit ms and finishes without
        // reporting whether the condition held.
        return Task.Run(delegate{done.WaitOne(limit);});
    }
    private static void SaveCard(DesktopNotificationCard card,string file,double dpi=96)
    {
        // Pixel size scales from device-independent units. For example, 360×120 at 144 dpi gives
        // 540×180, and Ceiling rounds partial pixels up.
        card.UpdateLayout();RenderTargetBitmap bitmap=new RenderTargetBitmap((int)Math.Ceiling(card.ActualWidth*dpi/96),(int)Math.Ceiling(card.ActualHeight*dpi/96),dpi,dpi,System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(card);PngBitmapEncoder encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(FileStream stream=File.Create(file))encoder.Save(stream);
    }
}
}
