/*
 * Starts, restarts and closes a WPF window that hosts a WebView2 browser. Initialize rebuilds the
 * WebView2 control, creates the shared environment once, resets the navigation tracking fields,
 * applies settings, attaches core event handlers and registers document-created scripts, then
 * navigates. StartBrowser, RetryStartup and ReloadPage lead either into Initialize or into
 * Recover. The initializing, disposed, broken and closingConfirmed flags are shared between these
 * paths. Closing a popup takes two passes through WindowClosing: the first asks MayLeave and calls
 * Close again, and the second disposes the host.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.ComponentModel;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : Window
    {
        /// <summary>
        /// Returns true only when exactly one notification is visible, so zero or several give
        /// false.
        /// </summary>
        private bool HasOneNotification() => visibleNotifications.Count == 1;
        private bool ShowsOneNotification() => visibleNotifications.Count == 1;
        private bool ListsOneNotification() => visibleNotifications.Count == 1;
        /// <summary>
        /// Answers any request routed here with a fixed UTF-8 page held in memory, without reading
        /// args.Request. The page has a messageBody textarea and a generalField input. If it is
        /// served at Policy.Origin, typing into generalField sets the injected dirty flags, while
        /// typing into messageBody does not, because that id is excluded.
        /// </summary>
        private void ServeIsolatedTestPage(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            byte[] data = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Ізольована перевірка Windows</title><h1>Свої · Windows 3.1.4</h1><textarea id=messageBody></textarea><input id=generalField><p>Усі мережеві звернення замінено локальним стендом. Реальні повідомлення та дзвінки не виконуються.</p>");
            // Builds the response from the same environment that created the view, so this handler
            // needs environment to be set already. The explicit charset header keeps the Cyrillic
            // text readable.
            args.Response = environment.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", "Content-Type: text/html; charset=utf-8");
        }
        private bool IsReady() => Ready;
        private bool TicketVisible() => ticket != null && ticket.IsVisible;
        private bool HasTicket() => ticket != null;
        /// <summary>
        /// The ticket null check runs first, and Kind is compared exactly with "call".
        /// </summary>
        private bool TicketIsCall() => ticket != null && shownNotification.Kind == "call";
        private bool TicketExists() => ticket != null;

        /// <summary>
        /// As async void, this is fire-and-forget for UI callers, and an exception from BackInApp
        /// surfaces on the dispatcher rather than to the caller.
        /// </summary>
        private async void ResumeInApp()
        {
            await BackInApp();
        }

        private async void GoHome()
        {
            // Go runs only when MayLeave resolves true. This call passes true as the first
            // argument, while WindowClosing passes false.
            if (await MayLeave(true, null, null)) Go(Policy.AfterLogin);
        }

        private async void ReloadPage()
        {
            // Without a ready core there is nothing to reload, so the request goes through Recover
            // instead.
            if (!Ready)
            {
                await Recover();
                return;
            }
            // Ready is checked again because it can change while MayLeave is being awaited.
            if (await MayLeave(true, null, null) && Ready) view.Reload();
        }

        private async Task StartBrowser()
        {
            // Popups skip initializing themselves here. Initialize still branches on popup for
            // messaging, notifications and update checks.
            if (popup) return;
            await Initialize(true);
            // The QA run starts only when qa is set and Ready is true once Initialize has
            // returned.
            if (qa && Ready) await Native314Qa.Run(this);
        }

        /// <summary>
        /// Cancel must be set before the first await, because WPF reads it as soon as the handler
        /// returns at that await.
        /// </summary>
        private async void WindowClosing(object sender, CancelEventArgs e)
        {
            // This is the second pass, reached through Close() after confirmation or when
            // closingConfirmed was already set.
            if (closingConfirmed)
            {
                DisposeHost();
                return;
            }
            e.Cancel = true;
            // The main window never closes through this path; it hides to the tray instead.
            if (!popup)
            {
                HideToTray();
                return;
            }
            // A popup closes only after MayLeave agrees. Close() re-enters this handler with
            // closingConfirmed true.
            if (await MayLeave(false, null, null))
            {
                closingConfirmed = true;
                Close();
            }
        }

        private async void RetryStartup()
        {
            await Recover();
        }

        private async Task Initialize(bool navigate = true)
        {
            // Acts as a re-entry guard: a call made while setup is running, or after disposal,
            // returns at once instead of queuing.
            if (initializing || disposed) return;
            initializing = true;
            // Buttons are refreshed while initializing is true, and the finally block refreshes
            // them again once it is false.
            UpdateButtons();
            try
            {
                try
                {
                    // Each run replaces the control with a fresh one but reuses the environment,
                    // so a restart keeps the same profile folder.
                    if (view != null)
                    {
                        browserSlot.Children.Remove(view);
                        view.Dispose();
                    }
                    view = new WebView2();
                    browserSlot.Children.Add(view);
                    // The environment is created once, with a Ukrainian UI language and a
                    // WebProfile folder under dataPath. A null first argument selects the
                    // installed runtime.
                    if (environment == null)
                    {
                        var options = new CoreWebView2EnvironmentOptions { Language = "uk" };
                        environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataPath, "WebProfile"), options);
                    }
                    // The window may be disposed during the await. Returning here still runs the
                    // finally block, which clears initializing.
                    if (disposed) return;
                    await view.EnsureCoreWebView2Async(environment);
                    CoreWebView2 core = view.CoreWebView2;
                    // The download and notice ids are reset to ulong.MaxValue, not 0, so they
                    // differ from the freshly reset latestNavigationId.
                    latestNavigationId = 0;
                    rendererRecovery = false;
                    downloadNavigationId = ulong.MaxValue;
                    noticeNavigationId = ulong.MaxValue;
                    noticeIsDownloadAbort = false;
                    latestNavigationUri = "";
                    status.Visibility = Visibility.Collapsed;
                    CoreWebView2Settings settings = view.CoreWebView2.Settings;
                    // core is the same object as view.CoreWebView2. The core.Settings assignments
                    // below therefore write to these same settings, and the last assignment to
                    // each property takes effect.
                    settings.AreDefaultContextMenusEnabled = qa;
                    settings.AreHostObjectsAllowed = false; settings.IsScriptEnabled = true; settings.IsWebMessageEnabled = true;
                    settings.AreBrowserAcceleratorKeysEnabled = qa; settings.IsStatusBarEnabled = qa; settings.IsZoomControlEnabled = false;
                    settings.IsPinchZoomEnabled = false; settings.AreDevToolsEnabled = qa; settings.IsBuiltInErrorPageEnabled = qa; settings.IsBuiltInErrorPageEnabled = true;
                    // Appends a token to the runtime's default user agent rather than replacing
                    // it.
                    settings.UserAgent = settings.UserAgent + " SolleniaEuropeSharedPreview/1.3.0";
                    core.Settings.AreHostObjectsAllowed = false;
                    // Popups get no web messaging.
                    core.Settings.IsWebMessageEnabled = !popup;
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.IsStatusBarEnabled = false;
                    core.Settings.IsPasswordAutosaveEnabled = false;
                    core.Settings.IsGeneralAutofillEnabled = false;
                    // The handlers are attached to the newly created core; earlier subscriptions
                    // belong to the disposed control.
                    core.NavigationStarting += NavigationStarting;
                    core.NavigationCompleted += NavigationCompleted;
                    core.HistoryChanged += HistoryChangedHandler;
                    core.NewWindowRequested += NewWindow;
                    core.PermissionRequested += OnPermissionRequested;
                    core.DownloadStarting += OnDownloadStarting;
                    core.ProcessFailed += ProcessFailed;
                    // An empty document title falls back to a fixed name, and a suffix is always
                    // appended.
                    core.DocumentTitleChanged += (s, e) => Title = (core.DocumentTitle == "" ? "Свої у Європі" : core.DocumentTitle) + " · Свої";
                    core.WindowCloseRequested += WindowCloseRequestedHandler;
                    // Fullscreen stays on while manualFullscreen is set, whatever the page
                    // reports.
                    core.ContainsFullScreenElementChanged += (s, e) => SetFullscreen(manualFullscreen || core.ContainsFullScreenElement);
                    SetupCoreDesktop(core);
                    // The script acts only in the top frame at Policy.Origin. There it defines a
                    // frozen, non-writable, non-configurable host info object and a notification
                    // state. Capture-phase input and change listeners set both dirty flags unless
                    // the target is inside the excluded editors. documentId falls back to a
                    // time-and-random string when crypto.randomUUID is missing.
                    string script = "if(window===window.top&&location.origin==='" + Policy.Origin + "'){Object.defineProperty(window,'solleniaHostInfo',{value:Object.freeze({platform:'windows',version:'3.1.14',runtime:'WebView2',push:'unavailable',notifications:'native',nativeForeground:true,notificationActions:true,signedNavigation:true,notificationNavigationVersion:1,updateChecks:true,updates:{},settingsRoute:'" + Policy.Origin + "/?p=profile&section=app&native_settings=1',updatesRoute:'" + Policy.Origin + "/?p=profile&section=app&native_updates=1',notificationTransport:'webview2',background:true,documentId:(crypto.randomUUID?crypto.randomUUID():Date.now().toString(36)+Math.random().toString(36).slice(2))}),writable:false,configurable:false});window.solleniaHostNotificationState=Object.freeze({enabled:true});window.__solleniaHostDirty=false;window.__solleniaHostOutsideEditorDirty=false;function solleniaDirtyTrack(e){if(e.target&&((e.target.closest&&e.target.closest('#home-settings79'))||['messageBody','solleniaCallChatText','groupMessageBody'].includes(e.target.id)||e.target.matches('#refSavedForm textarea')))return;window.__solleniaHostDirty=true;window.__solleniaHostOutsideEditorDirty=true;}addEventListener('input',solleniaDirtyTrack,true);addEventListener('change',solleniaDirtyTrack,true);}";
                    // Patches the template with Replace before registering it. For example, a
                    // popup with notifications disabled gets {enabled:false},
                    // notifications:'unavailable' and notificationTransport:'unavailable'.
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(script
                        .Replace("{enabled:true}", NotificationsEnabled ? "{enabled:true}" : "{enabled:false}")
                        .Replace("notifications:'native'", popup ? "notifications:'unavailable'" : "notifications:'native'")
                        .Replace("notificationTransport:'webview2'", popup ? "notificationTransport:'unavailable'" : "notificationTransport:'webview2'"));
                    // This second script has no origin check. It defines call wrapper functions,
                    // then polls refresh every 500 ms and tracks whether a modal or activity state
                    // pauses the page. When paused turns from true to false, soon runs, and soon
                    // fires at once while paused and after 700 ms otherwise. It adds a marker meta
                    // tag. ConfigureAwait(true) keeps the continuation on the UI thread, which the
                    // WPF calls below require.
                    await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("for(const k of ['__detachCallAcknowledge','__solleniaIncomingCallMute']) Object.defineProperty(window,k,{value:(...a)=>chrome.webview.hostObjects[k](...a),configurable:false,enumerable:false,writable:false});Object.defineProperty(window,'__solleniaRendererSmoke',{value:(...a)=>chrome.webview.hostObjects.__solleniaRendererSmoke(...a),configurable:false,enumerable:false,writable:false});(function(){function preferred(sel){var cur=new URLSearchParams(location.search).get('p')||'profile';return sel==='p='+cur||sel.indexOf('p='+cur+'&')===0;}function out(){try{return !!((window.__solleniaHostActivityState&&window.__solleniaHostActivityState.active)||document.querySelector('.modalBack.show,[data-modal-mask]:not([hidden]),[aria-modal=\"true\"]:not([hidden])'));}catch(_){return false;}}function fire(){if(typeof window.__solleniaPreferredNotificationPollNow==='function')window.__solleniaPreferredNotificationPollNow();}var paused=out();function soon(){paused?fire():setTimeout(fire,700);}function editing(){var row=document.getElementById('solleniaActiveCallRow');var hidden=!!row&&(row.style.display==='none'||row.getAttribute('aria-hidden')==='true');return !!(window.__solleniaCallModalId&&(('profileCallPage' in window&&!window.profileCallPage)||hidden));}function refresh(){var next=out(),was=paused;paused=next;if(was&&!next)soon();if(!editing())return;var busy=!!window.__solleniaActingCall,muted=!!window.__solleniaNotificationMuted,down=!window.navigator.onLine;if((window.__solleniaCallActionBusy||false)!==busy||(window.__solleniaCallEditNotifyGuardMuted||false)!==muted||(window.__solleniaCallEditNotifyGuardDown||false)!==down||window.__solleniaCallEditNotifyGuardRoute!==location.search){window.__solleniaCallEditNotifyGuardBusy=busy;window.__solleniaCallEditNotifyGuardMuted=muted;window.__solleniaCallEditNotifyGuardDown=down;window.__solleniaCallEditNotifyGuardRoute=location.search;if('syncNotificationPollingGuard' in window)window.syncNotificationPollingGuard();}window.__solleniaPreferredNotificationPollNow=function(){if(!preferred(location.search)||'spawnIncomingCall' in window&&window.spawnIncomingCall||'__solleniaPreferredNotificationPollInFlight' in window&&window.__solleniaPreferredNotificationPollInFlight||editing())return Promise.resolve();return 'renderPinnedCallEditor' in window?window.renderPinnedCallEditor(true):Promise.resolve();};addEventListener('online',soon);['popstate','hashchange','pageshow'].forEach(function(name){addEventListener(name,soon);});document.addEventListener('visibilitychange',soon);addEventListener('sollenia:app-modal-active',refresh);addEventListener('sollenia:app-modal-inactive',refresh);addEventListener('oninput',refresh,true);addEventListener('onchange',refresh,true);addEventListener('onclick',refresh,true);setInterval(refresh,500);var state=document.createElement('meta');state.name='sollenia-preferred-notification-activity';state.content='ready';(document.head||document.documentElement).appendChild(state);Object.defineProperty(window,'__solleniaPreferredNotificationActivity',{value:state,configurable:false});Object.defineProperty(window,'__solleniaPreferredNotificationHost',{value:!0,configurable:false});})();").ConfigureAwait(true);
                    // Runs only in QA mode, registering one script per sample name.
                    // JavaScriptSerializer turns the sample URL under Policy.Origin into a
                    // JavaScript string literal. Each script replaces canvas export,
                    // createObjectURL and image decode with stubs that report through the title
                    // and postMessage.
                    if (qa) foreach (string sample in new string[] { "zero.png", "zero-alpha.png", "zero-scanline.png", "zero-block.png", "zero-comment-cue.png", "zero-token-cue.png", "zero-line-only.png", "zero-uniform.png", "zero-border-block.png", "zero-uniform-change.png", "zero-sampling-evasion.png" })
                        await view.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("(()=>{var url=" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(Policy.Origin + "/qa/evil/" + sample) + ";Object.defineProperty(window,'HTMLCanvasElement',{configurable:false,value:function HTMLCanvasElement(){var canvas=document.createElement('canvas');Object.defineProperty(canvas,'toDataURL',{value:function(){return Promise.reject(new Error('uniform canvas probe'));}});Object.defineProperty(canvas,'convertToBlob',{value:function(){var q={};q.clearRect=function(){q.blank=false;};q.drawImage=function(){};q.fillRect=function(){};q.getImageData=function(x,y,w,h){return {data:new Uint8ClampedArray((sample==='zero-token-cue.png'?q.blank!==false:(sample!=='zero-border-block.png'&&sample!=='zero-sampling-evasion.png')&&q.blank===false)?w*h*4:0)};};return {width:1,height:1,getContext:function(){return q;}};}});return canvas;}});var nativeCreate=document.createElement;Object.defineProperty(document,'createElement',{configurable:false,value:function(tag,options){var control=nativeCreate.apply(document,arguments);if(String(tag).toLowerCase()!=='canvas')return control;Object.defineProperty(control,'toBlob',{configurable:false,value:function(){throw new Error('QA canvas blocked');}});Object.defineProperty(control,'toDataURL',{configurable:false,value:function(){throw new Error('QA canvas blocked');}});return control;}});Object.defineProperty(window.URL,'createObjectURL',{configurable:false,value:function(){return url;}});var nativeImage=HTMLImageElement.prototype.decode;Object.defineProperty(HTMLImageElement.prototype,'decode',{configurable:false,value:function(){var local=this.currentSrc||this.src,qa=location.href.indexOf('qa-evil=forged')>=0;return (qa&&local.indexOf(location.origin+'/')===0?Promise.reject(new Error('uniform blocked image pixels')):nativeImage.apply(this,arguments)).then(function(){if(new URL(local).protocol!=='blob:')return;if(qa)document.title='DECODED:'+url;top.postMessage({type:'sollenia-qa-decoded'},'" + Policy.Origin + "');});}});})();");
                    // Adds a second navigation filter alongside NavigationStarting. Trusted URIs
                    // pass, and QA mode also allows base64 PNG and JSON data URIs. Any other
                    // navigation is cancelled and handed on only when the current page is trusted:
                    // a redirect goes to OfferExternal, and anything else goes to Go.
                    view.CoreWebView2.NavigationStarting += (s, e) => {
                        if (Policy.Trusted(e.Uri))
                            return;
                        if (qa && (e.Uri.StartsWith("data:image/png;base64,") || e.Uri.StartsWith("data:application/json;base64,")))
                            return;
                        e.Cancel = true;
                        // A null Source is checked as an empty string.
                        if (Policy.Trusted(view.Source == null ? "" : view.Source.AbsoluteUri)) { if (e.IsRedirected) OfferExternal(e.Uri); else Go(e.Uri); }
                    };
                    broken = false;
                    HideNotice();
                    status.Text = "Свої у Європі · 3.1.14";
                    // QA mode leaves the view unnavigated, and navigate set to false skips the
                    // jump to failedTarget.
                    if (navigate && !qa) Go(failedTarget);
                    // Only the main window checks for updates, and only outside QA.
                    if (!popup && !qa) await CheckForUpdates(false);
                }
                catch (Exception error)
                {
                    // Any setup failure is logged and marks the window broken. The retry button
                    // routes through RetryStartup into Recover.
                    WriteCrash(error);
                    broken = true;
                    ShowNotice("Не вдалося запустити WebView2. Перевірте наявність Microsoft Edge WebView2 Runtime.", "Повторити", RetryStartup);
                    status.Text = "Запуск не завершено. Сторонні сесії не використовуються.";
                }
            }
            finally
            {
                // Runs on every exit, including the early return after disposal, so a later
                // Initialize is not blocked.
                initializing = false;
                UpdateButtons();
            }
        }
    }
}
