// BrowserWindow.cs - Windows shell and WebView2 setup.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using System.Windows.Threading;
using WinForms = System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : Window
    {
        /// <summary>
        /// Returns the home settings editor's state. With no `home-settings79` element, every flag
        /// is false. `svHome79.hostState()` wins when it reports active true with three booleans,
        /// and any error it throws is swallowed. Otherwise the data attributes are read. If init is
        /// not 'ready' or either attribute is not literally 'true' or 'false', the editor counts as
        /// dirty and busy, so an editor of unknown state is never treated as free to leave. In that
        /// fallback, saving mirrors busy.
        /// </summary>
        private const string HomeEditorStateScript = "(()=>{const root=document.getElementById('home-settings79');if(!root)return {active:false,dirty:false,busy:false,saving:false};try{const api=window.svHome79,state=api&&typeof api.hostState==='function'?api.hostState():null;if(state&&state.active===true&&['dirty','busy','saving'].every(key=>typeof state[key]==='boolean'))return {active:true,dirty:state.dirty,busy:state.busy,saving:state.saving};}catch(_){}const dirty=root.getAttribute('data-h79-dirty'),busy=root.getAttribute('data-h79-busy');if(root.getAttribute('data-h79-init')!=='ready'||!['true','false'].includes(dirty)||!['true','false'].includes(busy))return {active:true,dirty:true,busy:true,saving:false};return {active:true,dirty:dirty==='true',busy:busy==='true',saving:busy==='true'};})()";
        /// <summary>
        /// Runs the same editor probe, then adds OtherDirty. It is true when any listed text field
        /// holds non-whitespace text, or when a host dirty flag is set. An active editor reads
        /// `__solleniaHostOutsideEditorDirty`; otherwise `__solleniaHostDirty` is read. Busy merges
        /// busy and saving. DocumentId is '' unless `solleniaHostInfo.documentId` is a string. The
        /// keys are capitalized, unlike the editor probe's.
        /// </summary>
        private const string PageWorkStateScript = "(()=>{const editor=(()=>{const root=document.getElementById('home-settings79');if(!root)return {active:false,dirty:false,busy:false,saving:false};try{const api=window.svHome79,state=api&&typeof api.hostState==='function'?api.hostState():null;if(state&&state.active===true&&['dirty','busy','saving'].every(key=>typeof state[key]==='boolean'))return {active:true,dirty:state.dirty,busy:state.busy,saving:state.saving};}catch(_){}const dirty=root.getAttribute('data-h79-dirty'),busy=root.getAttribute('data-h79-busy');if(root.getAttribute('data-h79-init')!=='ready'||!['true','false'].includes(dirty)||!['true','false'].includes(busy))return {active:true,dirty:true,busy:true,saving:false};return {active:true,dirty:dirty==='true',busy:busy==='true',saving:busy==='true'};})();const fields=Array.from(document.querySelectorAll('#messageBody,#solleniaCallChatText,#groupMessageBody,#refSavedForm textarea')).some(e=>(e.value||'').trim().length>0);const tracked=editor.active?window.__solleniaHostOutsideEditorDirty===true:window.__solleniaHostDirty===true;return {EditorActive:editor.active,EditorDirty:editor.dirty,Busy:editor.busy||editor.saving,OtherDirty:tracked||fields,DocumentId:window.solleniaHostInfo&&typeof window.solleniaHostInfo.documentId==='string'?window.solleniaHostInfo.documentId:'',DocumentUrl:location.href};})()";
        /// <summary>
        /// Yields false when the page exposes no `onHostBack` function. Otherwise it calls
        /// `onHostBack` with `canGoBack` false, and any non-boolean return counts as handled
        /// (true).
        /// </summary>
        private const string HomeEditorDismissScript = "(()=>{const api=window.svHome79;if(!api||typeof api.onHostBack!=='function')return false;const handled=api.onHostBack({canGoBack:false});return typeof handled==='boolean'?handled:true;})()";
        /// <summary>
        /// Yields false while the editor is busy or saving. For an active editor with `canLeave`,
        /// leaving is allowed only when `canLeave()` returns exactly true. Otherwise leaving is
        /// allowed only when the editor is not dirty. For example, a root whose init attribute is
        /// not 'ready' falls back to busy true, so the result is false.
        /// </summary>
        private const string HomeEditorMayLeaveScript = "(()=>{const state=(()=>{const root=document.getElementById('home-settings79');if(!root)return {active:false,dirty:false,busy:false,saving:false};try{const api=window.svHome79,state=api&&typeof api.hostState==='function'?api.hostState():null;if(state&&state.active===true&&['dirty','busy','saving'].every(key=>typeof state[key]==='boolean'))return {active:true,dirty:state.dirty,busy:state.busy,saving:state.saving};}catch(_){}const dirty=root.getAttribute('data-h79-dirty'),busy=root.getAttribute('data-h79-busy');if(root.getAttribute('data-h79-init')!=='ready'||!['true','false'].includes(dirty)||!['true','false'].includes(busy))return {active:true,dirty:true,busy:true,saving:false};return {active:true,dirty:dirty==='true',busy:busy==='true',saving:busy==='true'};})();if(state.busy||state.saving)return false;const api=window.svHome79;if(state.active&&api&&typeof api.canLeave==='function')return api.canLeave()===true;return !state.dirty;})()";
        /// <summary>
        /// This is only the guard function expression, taking `(expected, action)` and not invoked.
        /// It is the same text that BindHomeEditorScript puts in front of its arguments.
        /// </summary>
        private const string HomeEditorBoundScript = "((expected,action)=>{if(!expected||typeof expected.documentId!=='string'||expected.documentId.length<12||location.origin!=='" + Policy.Origin + "'||location.href!==expected.url||!window.solleniaHostInfo||window.solleniaHostInfo.documentId!==expected.documentId)return null;return action();})";
        private static string BindHomeEditorScript(string script, string source, string documentId)
        {
            // Wraps `script` as an arrow action behind a guard, and the result runs `script` only
            // while the page still matches. `url` and `documentId` go in as a JSON literal from
            // JavaScriptSerializer, and `script` must be an expression, which each IIFE constant
            // is. In the page the call yields null without running the action when `documentId` is
            // under 12 characters, the origin differs from Policy.Origin, `location.href` is not
            // exactly `source`, or `solleniaHostInfo.documentId` differs. For example, a
            // `documentId` of "abc" always yields null.
            return "((expected,action)=>{if(!expected||typeof expected.documentId!=='string'||expected.documentId.length<12||location.origin!=='" + Policy.Origin + "'||location.href!==expected.url||!window.solleniaHostInfo||window.solleniaHostInfo.documentId!==expected.documentId)return null;return action();})("
                + new JavaScriptSerializer().Serialize(new { url = source, documentId = documentId })
                + ",()=>" + script + ")";
        }

        /// <summary>
        /// Profile folder; NewWindow passes it to every pop-up, so child windows use the same
        /// folder.
        /// </summary>
        private readonly string dataPath;
        private readonly bool qa;
        /// <summary>
        /// True for child windows. They skip StartBrowser on Loaded, never take native routes, and
        /// turn further new-window requests into external-link offers.
        /// </summary>
        private readonly bool popup;
        private readonly DockPanel shell = new DockPanel();
        private readonly Grid browserSlot = new Grid();
        private readonly StackPanel notice = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 6, 12, 6) };
        private readonly Border noticeBox = new Border { Background = new SolidColorBrush(Color.FromRgb(255, 244, 220)), Visibility = Visibility.Collapsed };
        private readonly TextBlock status = new TextBlock { FontSize = 11, Margin = new Thickness(12, 5, 12, 5), TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly TextBlock originLabel = new TextBlock { Text = new Uri(Policy.Origin).Host, FontSize = 12, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(10, 0, 8, 0) };
        private readonly Button back;
        private readonly Button home;
        private readonly Button reload;
        private readonly Button downloads;
        private readonly Button settings;
        private readonly Border toolbarChrome;
        private WindowStyle priorStyle;
        private WindowState priorWindowState;
        private ResizeMode priorResize;
        private bool fullscreen;
        private WebView2 view;
        private CoreWebView2Environment environment;
        private Preferences preferences;
        /// <summary>
        /// Updated only on a successful navigation whose source is trusted; the HTTP-error Retry
        /// navigates here.
        /// </summary>
        private string lastGood = Policy.AfterLogin;
        /// <summary>
        /// Set to each trusted navigation target as it starts, and to the target Go could not open;
        /// the failure Retry goes here.
        /// </summary>
        private string failedTarget = Policy.AfterLogin;
        private bool disposed;
        private bool initializing;
        private bool broken;
        private bool closingConfirmed;
        /// <summary>
        /// While set, Go's deferred path closes the window instead of reinitializing.
        /// </summary>
        private bool rendererRecovery;
        /// <summary>
        /// Starts true only for pop-ups, letting one about:blank navigation through. The first
        /// trusted or blank navigation clears it.
        /// </summary>
        private bool allowInitialBlank;
        private int navigationCount;
        private ulong latestNavigationId;
        /// <summary>
        /// ulong.MaxValue matches no real navigation until an id is stored. NavigationCompleted
        /// stays silent for a ConnectionAborted navigation with this id.
        /// </summary>
        private ulong downloadNavigationId = ulong.MaxValue;
        private ulong noticeNavigationId = ulong.MaxValue;
        private string latestNavigationUri = "";
        private bool noticeIsDownloadAbort;
        private WinForms.NotifyIcon tray;
        private DesktopNotificationStack notificationStack;
        private readonly List<DesktopNotificationCard> visibleNotifications = new List<DesktopNotificationCard>();
        private readonly Dictionary<string, TaskCompletionSource<NotificationActionResult>> notificationActions = new Dictionary<string, TaskCompletionSource<NotificationActionResult>>();
        private WinForms.ContextMenuStrip trayMenu;
        private readonly Queue<NotificationItem> pendingNotifications = new Queue<NotificationItem>();
        private readonly HashSet<string> seenNotifications = new HashSet<string>();
        private readonly IncomingCallDismissals incomingCallDismissals = new IncomingCallDismissals();
        private readonly Queue<string> seenOrder = new Queue<string>();
        private readonly Dictionary<string, TaskCompletionSource<string>> identityProofs = new Dictionary<string, TaskCompletionSource<string>>();
        /// <summary>
        /// Initial and maximum count of one, so at most one caller holds it at a time.
        /// </summary>
        private readonly SemaphoreSlim bridgeGate = new SemaphoreSlim(1, 1);
        private DispatcherTimer pollTimer;
        private DispatcherTimer notificationTimer;
        private string notificationAccount = "";
        private DateTime lastSessionUtc = DateTime.MinValue;
        private int documentEpoch;
        private int notificationGeneration;
        private bool pollRunning;
        private bool exitInProgress;
        private bool manualFullscreen;
        private bool showNextRunning;
        private Rect previousBounds;
        private WindowState lastNonMinimizedState = WindowState.Normal;
        internal int QaNotificationsAccepted;
        internal int QaNotificationsShown;
        internal int QaNotificationsClicked;
        internal int QaFullscreenKeys;
        internal bool QaAllowSynthetic;
        private readonly System.Threading.CancellationTokenSource updateLifetime = new System.Threading.CancellationTokenSource();
        private DispatcherTimer updateTimer;
        private bool updateChecking;
        private bool updateCheckAgain;
        private bool updateApplying;
        private bool updateRestart;
        private WindowsRelease updateReady;
        private string updateState = "idle";
        private WindowsRelease updateAvailable;
        private string updatePackage = "";
        private string updateText = "Перевірка оновлень ще не виконувалася.";
        private DateTime updateLastCheck = DateTime.MinValue;
        private TextBlock updateDetails;
        private Button updateCheckButton;
        private Button updateApplyButton;

        public BrowserWindow(bool testing = false, bool child = false, string sharedPath = null, CoreWebView2Environment sharedEnvironment = null, Preferences sharedPreferences = null)
        {
            qa = testing;
            popup = child;
            environment = sharedEnvironment;
            allowInitialBlank = child;
            // QA runs get a new GUID-named folder each time, so test profiles never share the
            // regular folder. A `sharedPath` overrides both choices.
            dataPath = sharedPath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), testing ? "SolleniaEuropeSharedPreview-QA-" + Guid.NewGuid().ToString("N") : "SolleniaEuropeSharedPreview");
            Directory.CreateDirectory(dataPath);
            preferences = sharedPreferences ?? new Preferences(dataPath);
            Title = "Свої у Європі";
            // Sizes are capped by the work area. For example, a 1366-pixel-wide work area gives
            // Width min(1440, 1334) = 1334 and MinWidth 760.
            Width = Math.Min(1440, SystemParameters.WorkArea.Width - 32);
            Height = Math.Min(940, SystemParameters.WorkArea.Height - 32);
            MinWidth = Math.Min(760, SystemParameters.WorkArea.Width);
            MinHeight = Math.Min(570, SystemParameters.WorkArea.Height);
            // If the icon cannot be loaded, the error is ignored and the window opens without it.
            try { Icon = BitmapFrame.Create(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sollenia.ico"))); } catch { }
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            FontFamily = new FontFamily("Segoe UI"); FontSize = 14; Background = Brushes.White; Content = shell;
            var toolbar = new DockPanel { Margin = new Thickness(8, 5, 8, 5) };
            var left = new StackPanel { Orientation = Orientation.Horizontal };
            // Back re-checks CanGoBack after the confirmation await, since history may change
            // while the prompt is open. Home does not need Ready, because Go starts initialization
            // when the view is not ready.
            back = Tool("← Назад", async () => { if (Ready && await ConfirmLeaveHomeEditorAsync() && view.CoreWebView2.CanGoBack) view.CoreWebView2.GoBack(); }); home = Tool("Головна", async () => { if (await ConfirmLeaveHomeEditorAsync()) Go(Policy.AfterLogin); }); reload = Tool("Оновити", async () => { if (await ConfirmLeaveHomeEditorAsync() && Ready) view.CoreWebView2.Reload(); });
            left.Children.Add(back); left.Children.Add(home); left.Children.Add(reload); DockPanel.SetDock(left, Dock.Left); toolbar.Children.Add(left);
            var right = new StackPanel { Orientation = Orientation.Horizontal };
            right.Children.Add(Tool("На весь екран · F11", ToggleFullscreen));
            downloads = Tool("Завантаження", () => { if (Ready) view.CoreWebView2.OpenDefaultDownloadDialog(); });
            settings = Tool("Застосунок", ShowSettings);
            right.Children.Add(downloads); right.Children.Add(settings);
            DockPanel.SetDock(right, Dock.Right); toolbar.Children.Add(right); toolbar.Children.Add(originLabel);
            toolbarChrome = new Border { Child = toolbar, Background = new SolidColorBrush(Color.FromRgb(247, 249, 250)), BorderBrush = new SolidColorBrush(Color.FromRgb(219, 226, 230)), BorderThickness = new Thickness(0, 0, 0, 1) };
            // A DockPanel's last child fills the remaining space. Adding the notice (top) and
            // status (bottom) before `browserSlot` leaves the browser the centre. The toolbar
            // starts collapsed.
            DockPanel.SetDock(toolbarChrome, Dock.Top); toolbarChrome.Visibility = Visibility.Collapsed; noticeBox.Child = notice; DockPanel.SetDock(noticeBox, Dock.Top); shell.Children.Add(noticeBox);
            DockPanel.SetDock(status, Dock.Bottom); status.Visibility = Visibility.Collapsed; shell.Children.Add(status); shell.Children.Add(browserSlot);
            // Runs after every button exists. With no view yet, Back and Downloads start disabled
            // while Home and Reload follow `initializing`.
            status.Text = "Запускаємо застосунок…"; UpdateButtons(); SetupDesktop();
            // Only the main window starts its browser here; NewWindow initializes pop-ups. A start
            // failure writes a crash record, shows the message and closes the window.
            Loaded += async (s, e) => { if (!popup) { try { await StartBrowser(); } catch (Exception ex) { WriteCrash(ex); MessageBox.Show("Не вдалося відкрити сторінку: " + ex.Message, "Свої у Європі"); Close(); } } };
            NetworkChange.NetworkAvailabilityChanged += NetworkChanged;
            // The close box hides the main window to the tray; a pop-up asks MayLeave and closes.
            Closing += WindowClosing;
        }
        private Button Tool(string text, Action action)
        { var b = new Button { Content = text, Padding = new Thickness(12, 7, 12, 7), Margin = new Thickness(3, 0, 3, 0), MinHeight = 34, Background = Brushes.White, BorderBrush = new SolidColorBrush(Color.FromRgb(206, 216, 222)), BorderThickness = new Thickness(1), Cursor = Cursors.Hand }; b.Click += (s, e) => action(); return b; }
        private bool Ready { get { return !disposed && !broken && view != null && view.CoreWebView2 != null; } }
        /// <summary>
        /// Home and Reload stay enabled before the view is Ready. Go can initialize, and Reload's
        /// handler re-checks Ready itself.
        /// </summary>
        private void UpdateButtons() { back.IsEnabled = Ready && view.CoreWebView2.CanGoBack; home.IsEnabled = !initializing; reload.IsEnabled = !initializing; downloads.IsEnabled = Ready; }
        /// <summary>
        /// The NetworkChange event can arrive off the UI thread, so the status update is marshalled
        /// through the Dispatcher.
        /// </summary>
        private void NetworkChanged(object sender, NetworkAvailabilityEventArgs e) { if (disposed) return; Dispatcher.BeginInvoke(new Action(() => NetworkStatus(e.IsAvailable))); }
        /// <summary>
        /// Going offline also calls NotificationNetworkLost. The loaded page is left in place
        /// either way.
        /// </summary>
        private void NetworkStatus(bool online) { if (!online) NotificationNetworkLost(); status.Text = online ? "Мережу відновлено. Сторінка залишається відкритою." : "Немає мережі. Відкрита сторінка збережена; повторіть дію після підключення."; }
        private void NavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs e)
        {
            // The checks run in order. A native route is cancelled and opened in the app. Next
            // come a trusted URI, or a trusted blob while `lastGood` is trusted (&& binds tighter
            // than ||). Then one initial about:blank. Anything else is cancelled and offered as an
            // external link.
            if (HandleNativeRoute(e.Uri)) { e.Cancel = true; }
            else if (Policy.Trusted(e.Uri) || Policy.TrustedBlob(e.Uri) && Policy.Trusted(lastGood)) { allowInitialBlank = false; latestNavigationId = e.NavigationId; latestNavigationUri = e.Uri; status.Visibility = Visibility.Collapsed; InvalidateProfileNotifications(); navigationCount++; failedTarget = e.Uri; status.Text = "Завантажуємо сторінку…"; HideNotice(); }
            else if (allowInitialBlank && e.Uri == "about:blank") { allowInitialBlank = false; }
            else { e.Cancel = true; OfferExternal(e.Uri); UpdateButtons(); }
        }

        private bool HandleNativeRoute(string url)
        {
            // Only the main window, with a Ready view, may take a native route, and both the
            // current page and the target must be trusted.
            if (popup || !Ready || !Policy.Trusted(view.CoreWebView2.Source) || !Policy.Trusted(url)) return false;
            Uri parsed = new Uri(url);
            // Rejects any path other than "/" or "/index.php", and any URL with a fragment.
            if (parsed.AbsolutePath != "/" && parsed.AbsolutePath != "/index.php" || parsed.Fragment != "") return false;
            NameValueCollection values = HttpUtility.ParseQueryString(parsed.Query);
            // There must be exactly three query keys, p=profile, section=app and one native flag.
            // Extra parameters, a key without a name, or a repeated key all disqualify the URL.
            // For example, "?p=profile&section=app&native_settings=1" is accepted, but adding
            // "&x=1" makes it an ordinary navigation.
            if (values["p"] != "profile" || values["section"] != "app" || values.Count != 3) return false;
            // A repeated key still counts once in Count. For example,
            // "p=profile&section=app&native_settings=1&native_settings=1" has Count 3, but
            // GetValues returns two values, so the URL is rejected here.
            foreach (string key in values.AllKeys)
                if (key == null || values.GetValues(key).Length != 1)
                    return false;
            // Because of the three-key rule, at most one flag can be present. A value other than
            // "1", such as "native_updates=0", leaves both flags false and the URL is treated as
            // an ordinary navigation.
            bool settingsRoute = values["native_settings"] == "1";
            bool updates = values["native_updates"] == "1";
            if (!settingsRoute && !updates) return false;
            // Deferred through the Dispatcher so the navigation handler returns and its cancel
            // takes effect before the settings or update UI opens.
            Dispatcher.BeginInvoke(new Action(async () =>
            {
                if (settingsRoute) ShowSettings();
                else await ShowUpdateCenter().ConfigureAwait(true);
            }));
            return true;
        }

        private async Task ShowUpdateCenter()
        {
            // This runs later through the Dispatcher, so popup, Ready and the trusted current page
            // are checked again.
            if (popup || !Ready || !Policy.Trusted(view.CoreWebView2.Source)) return;
            await CheckForUpdatesFromMenu();
        }

        private void NavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            if (disposed) return;
            // Pop-ups invalidate profile notifications when a navigation completes; the main
            // window does so when a trusted navigation starts.
            if (popup) InvalidateProfileNotifications();
            UpdateButtons();
            if (e.IsSuccess)
            {
                PublishUpdateState();
                string source = view.Source == null ? "" : view.Source.AbsoluteUri;
                if (Policy.Trusted(source)) lastGood = source;
                originLabel.Text = new Uri(Policy.Origin).Host; status.Text = "Сторінку відкрито · " + DateTime.Now.ToString("HH:mm"); HideNotice();
                // An HTTP error still reports IsSuccess, so the page stays visible with a notice
                // over it. Retry goes to `lastGood`, which the line above has just set to this
                // page if it is trusted.
                if (e.HttpStatusCode >= 400) ShowNotice("Сервер повернув помилку " + e.HttpStatusCode + ". Вміст відповіді показано нижче.", "Повторити", async () => { if (await ConfirmLeaveHomeEditorAsync()) view.CoreWebView2.Navigate(lastGood); });
            }
            else if (e.WebErrorStatus != CoreWebView2WebErrorStatus.OperationCanceled)
            {
                // A ConnectionAborted on the navigation stored as the download stays silent, with
                // no failure notice.
                if (e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted && e.NavigationId == downloadNavigationId) return;
                status.Text = "Сторінка не завантажилась.";
                ShowNotice("Не вдалося відкрити сторінку. Перевірте мережу й повторіть спробу. (" + e.WebErrorStatus + ")", "Повторити", async () => { if (await ConfirmLeaveHomeEditorAsync()) Go(failedTarget); });
                // These are set after ShowNotice, because ShowNotice resets
                // `noticeIsDownloadAbort` to false.
                noticeNavigationId = e.NavigationId;
                noticeIsDownloadAbort = e.WebErrorStatus == CoreWebView2WebErrorStatus.ConnectionAborted;
            }
        }

        /// <summary>
        /// Untrusted URIs are silently ignored. When the view is not Ready, the target is kept in
        /// `failedTarget` and initialization runs after a 100 ms dispatcher delay. A failure clears
        /// the recovery and initializing flags and offers a Retry that calls Go again.
        /// </summary>
        private void Go(string uri) { if (!Policy.Trusted(uri)) return; if (Ready) view.CoreWebView2.Navigate(uri); else { failedTarget = uri; Dispatcher.BeginInvoke(new Action(async () => { await Task.Delay(100).ConfigureAwait(true); if (rendererRecovery) { Close(); return; } try { await Initialize().ConfigureAwait(true); } catch (Exception e) { rendererRecovery = false; initializing = false; UpdateButtons(); ShowNotice("Не вдалося відкрити сторінку. " + e.Message, "Повторити", () => Go(failedTarget)); } })); } }
        /// <summary>
        /// Replaces any earlier notice content. The text width is max(380, ActualWidth − 240): 1000
        /// gives 760 and 500 gives 380. A null action leaves out the button.
        /// </summary>
        private void ShowNotice(string text, string button, Action action) { noticeIsDownloadAbort = false; notice.Children.Clear(); notice.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, MaxWidth = Math.Max(380, ActualWidth - 240), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(2, 2, 10, 2), Foreground = new SolidColorBrush(Color.FromRgb(75, 53, 14)) }); if (action != null) notice.Children.Add(Tool(button, action)); noticeBox.Visibility = Visibility.Visible; }
        private void HideNotice() { noticeIsDownloadAbort = false; noticeBox.Visibility = Visibility.Collapsed; }
        /// <summary>
        /// The status bar is shown for downloads except in fullscreen, where it keeps its current
        /// visibility.
        /// </summary>
        private void DownloadStatus(string text) { status.Text = text; if (!fullscreen) status.Visibility = Visibility.Visible; }
        private void OfferExternal(string uri)
        {
            // Links that Policy.External rejects only update the status text; no open button is
            // shown.
            if (!Policy.External(uri)) { status.Text = "Цей тип посилання не підтримується у застосунку."; return; }
            ShowNotice("Зовнішнє посилання: " + Policy.DisplayOrigin(uri), "Відкрити поза застосунком", () => { if (OpenExternal(uri)) status.Text = "Відкрито в браузері системи"; });
        }

        private async void NewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Marked handled first, so WebView2 never opens a window of its own, even when the
            // request is refused below.
            e.Handled = true;
            if (popup) { OfferExternal(e.Uri); return; }
            // Prefers the originating frame's source unless it is unknown. Otherwise it falls back
            // to the requested URI, and to the current page when that is empty.
            string source = e.OriginalSourceFrameInfo != null && e.OriginalSourceFrameInfo.Source != null && !IsUnknown(e.OriginalSourceFrameInfo.Source) ? e.OriginalSourceFrameInfo.Source : e.Uri;
            if (string.IsNullOrEmpty(source) && view.Source != null) source = view.Source.AbsoluteUri;
            // A pop-up opens in-app only when the source is trusted and the target is trusted or a
            // trusted blob. A trusted or unknown source may only offer an external link otherwise.
            bool trusted = !IsUnknown(source) && Policy.Trusted(source) && (Policy.Trusted(e.Uri) || Policy.TrustedBlob(e.Uri));
            // For example, an unknown source asking for a link Policy.External accepts gets an
            // external offer. Any other untrusted source is blocked.
            bool external = (IsUnknown(source) || Policy.Trusted(source)) && Policy.External(e.Uri);
            if (!trusted && !external) { status.Text = "Куди: нове вікно заблоковано. Джерело не є сторінкою застосунка."; return; }
            if (!trusted) { OfferExternal(e.Uri); return; }
            // The deferral keeps the request pending while the child initializes. NewWindow is
            // assigned before `finally` completes it, and `finally` also completes it after a
            // failure.
            CoreWebView2Deferral deferral = e.GetDeferral();
            // The child shares the data folder, this view's environment and the preferences
            // object, and is owned by this window.
            BrowserWindow candidate = new BrowserWindow(qa, true, dataPath, view.CoreWebView2.Environment, preferences) { Owner = this };
            try
            {
                candidate.Show();
                await candidate.Initialize(false).ConfigureAwait(true);
                e.NewWindow = candidate.view.CoreWebView2;
            }
            catch (Exception ex)
            {
                WriteCrash(ex);
                candidate.Close();
                status.Text = "Нове вікно не відкрилось. Перевірте локальну графічну безпеку.";
            }
            finally { deferral.Complete(); }
        }

        private bool TrustedPermissionContext(CoreWebView2 requestingCore, string requestUri)
        {
            // The requesting core must be the very object the view holds now, so a request from a
            // core replaced since the request was captured is refused.
            return !disposed && Ready && ReferenceEquals(view.CoreWebView2, requestingCore)
                && Policy.Trusted(requestingCore.Source) && Policy.Trusted(requestUri);
        }

        private async void PermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            // The core is captured before any await, so the context check compares against the
            // core current when the request arrived.
            CoreWebView2 requestingCore = view?.CoreWebView2;
            CoreWebView2Deferral deferral = e.GetDeferral();
            CoreWebView2PermissionKind kind = e.PermissionKind;
            // QA runs use IsAllowedMedium; otherwise the microphone is the only media kind
            // allowed.
            bool medium = qa ? IsAllowedMedium(kind) : kind == CoreWebView2PermissionKind.Microphone;
            try
            {
                if (!TrustedPermissionContext(requestingCore, e.Uri)) e.State = CoreWebView2PermissionState.Deny;
                else if (medium)
                {
                    e.State = CoreWebView2PermissionState.Allow;
                    NativeTrace("media.permission.allow");
                }
                else if (kind == CoreWebView2PermissionKind.Notifications)
                {
                    // Created on demand, so notification preferences can be recorded even without
                    // a shared instance.
                    if (preferences == null) preferences = new Preferences(dataPath);
                    // A state that arrives already Allow or Deny is recorded, and the state is
                    // left as it is.
                    if (e.State == CoreWebView2PermissionState.Allow) preferences.RecordNotificationPermission(true);
                    else if (e.State == CoreWebView2PermissionState.Deny) preferences.RecordNotificationPermission(false);
                    else
                    {
                        // A URI that cannot be parsed falls back to the Policy.Origin host.
                        string host = Uri.TryCreate(e.Uri, UriKind.Absolute, out Uri source) ? source.Host : new Uri(Policy.Origin).Host;
                        // Allowed only when notifications are enabled and the host matches the
                        // stored one, ignoring case; otherwise the state stays Default.
                        bool existingGrant = preferences.NotificationsEnabled && host.Equals(preferences.NotificationHost, StringComparison.OrdinalIgnoreCase);
                        e.State = existingGrant ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Default;
                    }
                    await EvaluateSilentStateAsync(TimeSpan.FromMilliseconds(250)).ConfigureAwait(true);
                }
                else
                {
                    // Every other kind is denied, and the kind is written to the native trace.
                    e.State = CoreWebView2PermissionState.Deny;
                    NativeTrace("permission.deny:" + e.PermissionKind);
                }
            }
            finally { deferral.Complete(); }
        }
    }
}
