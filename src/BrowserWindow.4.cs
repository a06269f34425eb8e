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
        private bool HasOneNotification() => visibleNotifications.Count == 1;
        private bool ShowsOneNotification() => visibleNotifications.Count == 1;
        private bool ListsOneNotification() => visibleNotifications.Count == 1;
        /// <summary>
        /// Answers requests with a fixed local page, so test runs never reach the live service.
        /// </summary>
        private void ServeIsolatedTestPage(object sender, CoreWebView2WebResourceRequestedEventArgs args)
        {
            byte[] data = Encoding.UTF8.GetBytes("<!doctype html><meta charset=utf-8><title>Ізольована перевірка Windows</title><h1>Свої · Windows 3.1.4</h1><textarea id=messageBody></textarea><input id=generalField><p>Усі мережеві звернення замінено локальним стендом. Реальні повідомлення та дзвінки не виконуються.</p>");
            args.Response = environment.CreateWebResourceResponse(new MemoryStream(data), 200, "OK", "Content-Type: text/html; charset=utf-8");
        }
        private bool IsReady() => Ready;
        private bool TicketVisible() => ticket != null && ticket.IsVisible;
        private bool HasTicket() => ticket != null;
        private bool TicketIsCall() => ticket != null && shownNotification.Kind == "call";
        private bool TicketExists() => ticket != null;

        private async void ResumeInApp()
        {
            await BackInApp();
        }

        private async void GoHome()
        {
            if (await MayLeave(true, null, null)) Go("https://test.cyneza.eu/");
        }

        private async void ReloadPage()
        {
            // When the browser is not ready, a reload goes through recovery instead.
            if (!Ready)
            {
                await Recover();
                return;
            }
            // Ready is checked again after the prompt, because the view can fail while the user
            // answers.
            if (await MayLeave(true, null, null) && Ready) view.Reload();
        }

        private async void StartBrowser()
        {
            if (popup) return;
            await Initialize(true);
            if (qa && Ready) await Native314Qa.Run(this);
        }

        private async void WindowClosing(object sender, CancelEventArgs e)
        {
            // Only a confirmed close reaches disposal. Otherwise the close is cancelled, the main
            // window goes to the tray, and a popup asks before closing itself again.
            if (closingConfirmed)
            {
                DisposeHost();
                return;
            }
            e.Cancel = true;
            if (!popup)
            {
                HideToTray();
                return;
            }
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

        private async Task Initialize(bool navigate)
        {
            // Re-entry is ignored while a start is running or after disposal; the finally block
            // always clears the flag.
            if (initializing || disposed) return;
            initializing = true;
            UpdateButtons();
            try
            {
                try
                {
                    // A previous view is detached and disposed first, so a retry never leaves two
                    // browsers in the slot.
                    if (view != null)
                    {
                        browserSlot.Children.Remove(view);
                        view.Dispose();
                    }
                    view = new WebView2();
                    browserSlot.Children.Add(view);
                    // The environment and its profile folder are created once and reused when the
                    // view is rebuilt during recovery.
                    if (environment == null)
                    {
                        var options = new CoreWebView2EnvironmentOptions { Language = "uk" };
                        environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(dataPath, "WebProfile"), options);
                    }
                    // The window may have been torn down while the environment was being created;
                    // continuing would attach a core to a dead host.
                    if (disposed) return;
                    await view.EnsureCoreWebView2Async(environment);
                    CoreWebView2 core = view.CoreWebView2;
                    // Navigation bookkeeping is reset for every new core, because ids from a
                    // disposed view would not match the new one.
                    latestNavigationId = 0;
                    rendererRecovery = false;
                    // MaxValue marks "no navigation", since real ids start near zero.
                    downloadNavigationId = ulong.MaxValue;
                    noticeNavigationId = ulong.MaxValue;
                    noticeIsDownloadAbort = false;
                    latestNavigationUri = "";
                    status.Visibility = Visibility.Collapsed;
                    // These settings are applied before the first navigation, which is only issued
                    // at the end of this block.
                    core.Settings.AreHostObjectsAllowed = false;
                    // Popups get no web message channel, which matches the unavailable
                    // notification values injected into them.
                    core.Settings.IsWebMessageEnabled = !popup;
                    core.Settings.AreDevToolsEnabled = false;
                    core.Settings.IsStatusBarEnabled = false;
                    core.Settings.IsPasswordAutosaveEnabled = false;
                    core.Settings.IsGeneralAutofillEnabled = false;
                    core.NavigationStarting += NavigationStarting;
                    core.NavigationCompleted += NavigationCompleted;
                    core.HistoryChanged += HistoryChangedHandler;
                    core.NewWindowRequested += NewWindow;
                    core.PermissionRequested += PermissionRequested;
                    core.DownloadStarting += DownloadStarting;
                    core.ProcessFailed += ProcessFailed;
                    core.DocumentTitleChanged += (s, e) => Title = (core.DocumentTitle == "" ? "Свої у Європі" : core.DocumentTitle) + " · Свої";
                    core.WindowCloseRequested += WindowCloseRequestedHandler;
                    core.ContainsFullScreenElementChanged += (s, e) => SetFullscreen(manualFullscreen || core.ContainsFullScreenElement);
                    SetupCoreDesktop(core);
                    // Injected before any page script runs, but only into the top-level frame of
                    // the service origin, so frames and other sites never see the host descriptor.
                    // The descriptor is frozen and defined non-writable and non-configurable, so
                    // page code cannot replace it. Input and change events are captured early;
                    // edits inside the listed message editors and the settings block are skipped,
                    // so only other edits set the dirty flags.
                    string script = "if(window===window.top&&location.origin==='https://test.cyneza.eu'){Object.defineProperty(window,'solleniaHostInfo',{value:Object.freeze({platform:'windows',version:'3.1.14',runtime:'WebView2',push:'unavailable',notifications:'native',nativeForeground:true,notificationActions:true,signedNavigation:true,notificationNavigationVersion:1,updateChecks:true,updates:{},settingsRoute:'https://test.cyneza.eu/?p=profile&section=app&native_settings=1',updatesRoute:'https://test.cyneza.eu/?p=profile&section=app&native_updates=1',notificationTransport:'webview2',background:true,documentId:(crypto.randomUUID?crypto.randomUUID():Date.now().toString(36)+Math.random().toString(36).slice(2))}),writable:false,configurable:false});window.solleniaHostNotificationState=Object.freeze({enabled:true});window.__solleniaHostDirty=false;window.__solleniaHostOutsideEditorDirty=false;function solleniaDirtyTrack(e){if(e.target&&((e.target.closest&&e.target.closest('#home-settings79'))||['messageBody','solleniaCallChatText','groupMessageBody'].includes(e.target.id)||e.target.matches('#refSavedForm textarea')))return;window.__solleniaHostDirty=true;window.__solleniaHostOutsideEditorDirty=true;}addEventListener('input',solleniaDirtyTrack,true);addEventListener('change',solleniaDirtyTrack,true);}";
                    // The replacements only match if the literal fragments in the script above
                    // stay spelled exactly as written; changing either side silently leaves the
                    // defaults in place. Popup windows report notifications as unavailable.
                    await core.AddScriptToExecuteOnDocumentCreatedAsync(script
                        .Replace("{enabled:true}", NotificationsEnabled ? "{enabled:true}" : "{enabled:false}")
                        .Replace("notifications:'native'", popup ? "notifications:'unavailable'" : "notifications:'native'")
                        .Replace("notificationTransport:'webview2'", popup ? "notificationTransport:'unavailable'" : "notificationTransport:'webview2'"));
                    broken = false;
                    HideNotice();
                    status.Text = "Свої у Європі · 3.1.14";
                    if (navigate) core.Navigate("https://test.cyneza.eu/");
                    // Update checks are skipped for popups and test runs.
                    if (!popup && !qa) await CheckForUpdates(false);
                }
                catch (Exception)
                {
                    broken = true;
                    ShowNotice("Не вдалося запустити WebView2. Перевірте наявність Microsoft Edge WebView2 Runtime.", "Повторити", RetryStartup);
                    status.Text = "Запуск не завершено. Сторонні сесії не використовуються.";
                }
            }
            finally
            {
                initializing = false;
                UpdateButtons();
            }
        }
    }
}
