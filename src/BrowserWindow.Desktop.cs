/*
 * Hosts a WebView2 page as a desktop window with a tray icon. It switches a borderless full-screen
 * mode on and off, offers recovery when a browser or renderer process fails, and checks for
 * unsaved form input before leaving a page. It also builds the settings dialog and polls the site
 * every five seconds. Notification state is kept in several shared collections (visible cards, a
 * pending queue, seen keys, pending action replies and identity waiters). InvalidateNotifications
 * and NotificationNetworkLost bump counters and empty these through ClearNotificationQueue, so
 * results still in flight are answered or dropped instead of reaching a changed account. The Qa
 * members expose internals for test runs, and DisposeHost tears the window down once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Sollenia.PlatformSupport;
using WinForms = System.Windows.Forms;

namespace Sollenia.SharedUi;

internal sealed partial class BrowserWindow : Window
{
   /// <summary>
   /// Saves the style, state, resize mode and bounds on entry so that leaving can restore them. A
   /// call with the current value returns at once, so the saved values are never overwritten by the
   /// full-screen ones.
   /// </summary>
   private void SetFullscreen(bool value)
   {
      if (fullscreen == value) return;
      fullscreen = value;
      if (value)
      {
         priorStyle = WindowStyle;
         priorWindowState = WindowState;
         priorResize = ResizeMode;
         previousBounds = new Rect(Left, Top, Width, Height);
         // The window drops to Normal before the border is removed and it is maximized again, so
         // the maximize applies to the borderless window rather than keeping the earlier maximized
         // frame.
         WindowState = WindowState.Normal;
         // Hide before the full-screen geometry is applied.
         toolbarChrome.Visibility = status.Visibility = noticeBox.Visibility = Visibility.Collapsed;
         WindowStyle = WindowStyle.None;
         ResizeMode = ResizeMode.NoResize;
         WindowState = WindowState.Maximized;
      }
      else
      {
         // Restores in this order: normal state, then style and bounds, then the saved state. A
         // window that was maximized before comes back maximized and keeps its remembered normal
         // bounds.
         WindowState = WindowState.Normal;
         WindowStyle = priorStyle;
         ResizeMode = priorResize;
         Left = previousBounds.Left;
         Top = previousBounds.Top;
         Width = previousBounds.Width;
         Height = previousBounds.Height;
         WindowState = priorWindowState;
         toolbarChrome.Visibility = status.Visibility = Visibility.Collapsed;
      }
      // Focus is deferred through the dispatcher so it runs after the state change. It is skipped
      // once the window is disposed, inactive or has no view.
      Dispatcher.BeginInvoke(new Action(() => { if (!disposed && IsActive && view != null) view.Focus(); }));
   }

   /// <summary>
   /// Only a browser exit, a renderer exit or a hung renderer counts as losing the page. Any other
   /// kind changes only the status text. rendererRecovery is true for the two renderer kinds and
   /// false when the whole browser process exited.
   /// </summary>
   private void ProcessFailed(object sender, CoreWebView2ProcessFailedEventArgs e)
   {
      if (e.ProcessFailedKind == CoreWebView2ProcessFailedKind.BrowserProcessExited ||
         e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
         e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive)
      {
         rendererRecovery = e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessExited ||
            e.ProcessFailedKind == CoreWebView2ProcessFailedKind.RenderProcessUnresponsive;
         string current = "";
         // Reading Source can throw once the process is gone. Whatever was read is checked by
         // Policy.Trusted, and lastGood is the target when the check fails.
         try { current = view.CoreWebView2.Source; } catch { }
         failedTarget = Policy.Trusted(current) ? current : lastGood;
         broken = true;
         // Marks the view broken and drops all notification work, so nothing tied to the dead page
         // can still be acted on. The notice then offers Recover to reopen failedTarget.
         InvalidateNotifications();
         UpdateButtons();
         status.Text = "Роботу сторінки перервано.";
         ShowNotice("Сторінка зупинилася. Незбережені зміни могли бути втрачені. Відновити її?", "Відновити",
            async () => await Recover());
      }
      else status.Text = "Один із компонентів сторінки перезапустився. Основну сторінку не оновлювали.";
   }

   /// <summary>
   /// Runs a script in the visible document that reports whether any control differs from its
   /// default. Text-like inputs compare value, checkboxes and radios compare checked, and anything
   /// else compares value. After user activation, the result of activeElement() is checked ahead of
   /// the listed controls. A view that is not Ready, or any failure, gives false, so a check that
   /// cannot run never blocks leaving.
   /// </summary>
   private async Task<bool> Dirty()
   {
      if (!Ready) return false;
      try
      {
         return (await CheckedBoolean(RequireLogin(VisibleDocument(@"
(() => {
  const controls = navigator.userActivation?.hasBeenActive ? (activeElement() && [activeElement()].concat([...document.querySelectorAll('input,textarea,select')])) : document.querySelectorAll('input,textarea,select');
  return controls && [...controls].some(n => n.matches('textarea,input[type=text],input[type=search],input[type=email],input[type=password],input[type=number],input[type=url],input[type=tel],input:not([type])') ?
    n.value !== n.defaultValue : ['checkbox','radio'].includes(n.type) ? n.checked !== n.defaultChecked : n.value !== n.defaultValue);
})()"), "Não foi possível verificar o documento atual."), 2));
      }
      catch { return false; }
   }

   /// <summary>
   /// In qa mode this returns false without showing a dialog. Otherwise it is true only when the
   /// user presses Yes.
   /// </summary>
   private bool ConfirmLeave() => !qa && MessageBox.Show(this, "На сторінці вводили дані. Вони можуть бути ще не збережені. Продовжити перехід?",
                                  "Незбережені зміни", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

   private async Task BackInApp()
   {
      if (!await MayLeave(true)) return;
      // Goes back in history when the view is Ready and has somewhere to go. Otherwise it loads
      // StartUri.
      if (Ready && view.CoreWebView2.CanGoBack) view.CoreWebView2.GoBack(); else view.Source = StartUri;
   }

   private async Task Recover()
   {
      // failedTarget must be an absolute URI string here, or the Uri constructor throws.
      if (Ready) view.Source = new Uri(failedTarget, UriKind.Absolute);
      // A broken or failed view is never Ready; Reload recovers it in place or rebuilds it.
      else await Reload();
   }

   /// <summary>
   /// Builds and shows a modal dialog. Each checkbox click writes its new value through
   /// SetDesktopPermission at once, so there is no separate save step.
   /// </summary>
   private void ShowSettings()
   {
      Window dialog = new Window { Title = "Про застосунок і дозволи", Owner = this, Width = 510, SizeToContent = SizeToContent.Height,
                                   ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner,
                                   FontFamily = FontFamily, FontSize = 14 };
      StackPanel panel = new StackPanel { Margin = new Thickness(24) };
      // A null environment means the runtime has not started, so a placeholder replaces the
      // version string.
      string runtime = environment == null ? "не запущено" : environment.BrowserVersionString;
      panel.Children.Add(new TextBlock { Text = "Свої у Європі\n3.1.14\n\nWebView2 Runtime: " + runtime +
            "\nМережеве підключення: " + (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? "наявне" : "відсутнє") +
            "\nСайт: portal.example", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
      panel.Children.Add(new TextBlock { Text = "F11 — на весь екран, Esc — повернути звичайне вікно. Хрестик згортає застосунок у трей. Сповіщення працюють, поки застосунок залишається запущеним. «Вийти» повністю завершує роботу. Автозапуск не вмикається.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 18) });
      var notify = new System.Windows.Controls.CheckBox { Content = "Системні сповіщення Windows", IsChecked = NotificationsEnabled,
                                                         Margin = new Thickness(0, 0, 0, 10) };
      notify.Click += (s, e) => SetDesktopPermission("host.notifications", notify.IsChecked == true);
      panel.Children.Add(notify);
      var previews = new System.Windows.Controls.CheckBox { Content = "Показувати відправника та текст у сповіщеннях", IsChecked = NotificationPreviews,
                                                           Margin = new Thickness(0, 0, 0, 14) };
      previews.Click += (s, e) => SetDesktopPermission("host.notificationPreviews", previews.IsChecked == true);
      panel.Children.Add(previews);
      panel.Children.Add(Tool("Перевірити сповіщення", TestNotification));
      AddUpdateSettings(panel, dialog);
      panel.Children.Add(Tool("Завантаження", () => { if (Ready) view.CoreWebView2.OpenDefaultDownloadDialog(); }));
      panel.Children.Add(Tool("Оновити сторінку", async () => { if (await MayLeave() && Ready) view.Reload(); }));
      // Removes only keys that start with Policy.Origin followed by "|". Decisions for other
      // origins and the host.* settings stay stored.
      panel.Children.Add(Tool("Скинути збережені рішення про дозволи", () => { foreach (string key in preferences.Permissions.Keys.Where(k => k.StartsWith(Policy.Origin + "|")).ToArray()) preferences.Permissions.Remove(key); preferences.Save(); ShowToast("Рішення збережено"); }));
      panel.Children.Add(Tool("Вийти із застосунку", () => ExitApplication().ContinueWith(_ => { }, TaskScheduler.FromCurrentSynchronizationContext())));
      Button close = Tool("Готово", dialog.Close); close.Margin = new Thickness(3, 12, 3, 0); panel.Children.Add(close);
      // A stack panel may legitimately be as tall as the monitor work area.
      // Keep the complete settings reachable instead of squeezing controls
      // into unreadable or overlapping rows on an 800 px display.
      dialog.Content = new System.Windows.Controls.ScrollViewer {
         Content = panel,
         VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto };
      // Caps the height at the work area minus 48 px, but never below 400. For example, a 768 px
      // work area gives 720, and the scroll viewer keeps the rest reachable.
      dialog.MaxHeight = Math.Max(400, SystemParameters.WorkArea.Height - 48);
      dialog.ShowDialog();
   }

   /// <summary>
   /// The disposed flag makes teardown run once, and other callbacks check it before touching the
   /// window. Removing the handler from the static NetworkAvailabilityChanged event stops that
   /// event from keeping the window referenced.
   /// </summary>
   private void DisposeHost()
   {
      if (disposed) return;
      disposed = true;
      DisposeUpdates();
      DisposeDesktop();
      System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged -= NetworkChanged;
      if (view != null) view.Dispose();
   }

   internal WebView2 QaView => view;

   internal string QaProfile => dataPath;

   internal int QaNavigationCount => navigationCount;

   internal async Task<bool> QaDirty() => await Dirty();

   internal async Task<bool> QaMayLeave() => await MayLeave();

   internal void QaOfferExternal(string uri) => OfferExternal(uri);

   internal void QaNetwork(bool online) => NetworkStatus(online);

   /// <summary>
   /// closingConfirmed is set first, so it is already true when Close runs the window's closing
   /// handlers.
   /// </summary>
   internal void QaEnd()
   {
      closingConfirmed = true;
      Close();
   }

   /// <summary>
   /// Prefers the newest call card over any newer non-call card, and falls back to the newest card
   /// of any kind. It is null when no card is shown.
   /// </summary>
   private DesktopNotificationCard ticket =>
      visibleNotifications.LastOrDefault(card => card.Item.Kind == "call") ?? visibleNotifications.LastOrDefault();

   private NotificationItem shownNotification => ticket?.Item;
   internal bool NotificationsEnabled => preferences.NotificationsEnabled;
   /// <summary>
   /// Previews default to on when no stored value exists.
   /// </summary>
   private bool NotificationPreviews => !preferences.Permissions.TryGetValue("host.notificationPreviews", out bool value) || value;

   private System.Drawing.Icon DesktopIcon()
   {
      // If the icon file cannot be loaded, a copy of the system application icon is used instead.
      try { return new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sollenia.ico")); }
      catch { return (System.Drawing.Icon)System.Drawing.SystemIcons.Application.Clone(); }
   }

   private void SetupDesktop()
   {
      // Popups are not maximized, and they return before the update, tray and polling setup below.
      if (!popup) WindowState = WindowState.Maximized;
      lastNonMinimizedState = WindowState;
      // Remembers the last state that was not minimized, so RestoreWindow can return to it from
      // the taskbar or tray.
      StateChanged += (_, __) => { if (WindowState != WindowState.Minimized) lastNonMinimizedState = WindowState; };
      PreviewKeyDown += (_, e) =>
      {
         if (e.Key == Key.F11)
         {
            e.Handled = true;
            // Key repeats are ignored, so holding F11 toggles only once. The toggle runs after the
            // key event through the dispatcher.
            if (!e.IsRepeat)
            {
               QaFullscreenKeys++;
               Dispatcher.BeginInvoke(new Action(ToggleFullscreen));
            }
         }
         else if (e.Key == Key.Escape && fullscreen)
         {
            e.Handled = true;
            // The manual choice is cleared and saved before MayLeave is asked. If the user stays,
            // full screen remains on, but the stored choice is already off.
            manualFullscreen = false;
            SaveFullscreenChoice();
            Dispatcher.BeginInvoke(new Action(async () => { if (await MayLeave()) SetFullscreen(false); }));
         }
      };
      // A stored full-screen choice is reapplied on load, but never for popups or in qa mode.
      Loaded += (_, __) => { if (!popup && !qa && preferences.Permissions.TryGetValue("host.fullscreen", out bool stored) && stored) { manualFullscreen = true; SetFullscreen(true); } };
      if (popup) return;
      SetupUpdates();

      trayMenu = new WinForms.ContextMenuStrip();
      trayMenu.Items.Add("Відкрити Свої", null, (_, __) => Dispatcher.BeginInvoke(new Action(RestoreWindow)));
      trayMenu.Items.Add("На весь екран · F11", null, (_, __) => Dispatcher.BeginInvoke(new Action(() => { RestoreWindow(); ToggleFullscreen(); })));
      trayMenu.Items.Add("Застосунок і сповіщення", null, (_, __) => Dispatcher.BeginInvoke(new Action(() => { RestoreWindow(); ShowSettings(); })));
      trayMenu.Items.Add(new WinForms.ToolStripSeparator());
      trayMenu.Items.Add("Вийти із застосунку", null, (_, __) => Dispatcher.BeginInvoke(new Action(async () => await ExitApplication())));

      tray = new WinForms.NotifyIcon { Text = "Свої у Європі", Icon = DesktopIcon(), ContextMenuStrip = trayMenu, Visible = true };
      tray.DoubleClick += (_, __) => Dispatcher.BeginInvoke(new Action(RestoreWindow));
      pollTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromSeconds(5) };
      pollTimer.Tick += async (_, __) => await PollSite();
      pollTimer.Start();
   }

   private async void PublishNotificationState()
   {
      // The JSON is built only from fixed literals and booleans, so no escaping is needed. The
      // script stores it on window and calls renderNotificationState only if the page defines that
      // function.
      string state = "{\"enabled\":" + (NotificationsEnabled ? "true" : "false") + ",\"previews\":" + (NotificationPreviews ? "true" : "false") + ",\"native\":true}";
      try { if (Ready) await view.CoreWebView2.ExecuteScriptAsync("(() => { window.__SolleniaNotifications=" + state + "; if (typeof renderNotificationState === 'function') renderNotificationState(" + state + "); })()"); } catch { }
   }

   private void SetupCoreDesktop(CoreWebView2 core)
   {
      core.WebMessageReceived += OnWebMessage;
   }

   private void SaveFullscreenChoice()
   {
      // In qa mode the choice is never written to preferences.
      if (!qa)
      {
         preferences.Permissions["host.fullscreen"] = manualFullscreen;
         preferences.Save();
      }
   }

   private void ToggleFullscreen()
   {
      manualFullscreen = !manualFullscreen;
      SaveFullscreenChoice();
      // Full screen stays on while the page itself holds a full-screen element. For example,
      // toggling manual mode from true to false during page full screen calls SetFullscreen(true),
      // which returns early.
      SetFullscreen(manualFullscreen || (Ready && view.CoreWebView2.ContainsFullScreenElement));
   }

   private void RestoreWindow()
   {
      if (disposed) return;
      if (!IsVisible) Show();
      // A minimized window returns maximized when fullscreen is set, and to lastNonMinimizedState
      // otherwise.
      if (WindowState == WindowState.Minimized) WindowState = fullscreen ? WindowState.Maximized : lastNonMinimizedState;
      Activate();
      if (view != null) view.Focus();
   }

   private void HideToTray()
   {
      // Popups and disposed windows are never hidden to the tray.
      if (popup || disposed) return;
      Hide();
      status.Text = "Застосунок працює у треї. Сповіщення активні, доки ви не виберете «Вийти».";
   }

   private async Task ExitApplication()
   {
      // CloseApp asks every window to leave, applies a ready update and closes them all.
      if (!disposed) await CloseApp();
   }

   /// <summary>
   /// A lighter reset than InvalidateNotifications: documentEpoch is left alone and identity
   /// waiters are not resolved.
   /// </summary>
   private void NotificationNetworkLost()
   {
      notificationGeneration++;
      notificationAccount = "";
      ClearNotificationQueue();
   }

   private void InvalidateProfileNotifications()
   {
      // Windows that share the same dataPath share a profile. Each one drops its notifications,
      // and other Ready windows also rescan their site.
      BrowserWindow[] siblings = Application.Current.Windows.OfType<BrowserWindow>().Where(w => w.dataPath == dataPath).ToArray();
      foreach (BrowserWindow window in siblings)
      {
         window.InvalidateNotifications();
         // Read imports can arrive before or without the target's status event.
         // The shared transaction barrier makes other live windows wait; they
         // still must rescan their active customer when it completes.
         if (window != this && window.Ready) window.InvalidateSite();
      }
   }

   // Model row activation, back, quit, and navigation transitions. Any of
   // these may change the account or cancel/rebind the visible call.
   private void InvalidateNotifications()
   {
      documentEpoch++;
      notificationGeneration++;
      notificationAccount = "";
      // Waiters are copied and the dictionary is cleared before they are resolved with an empty
      // string. Any continuation then sees an already empty state.
      TaskCompletionSource<string>[] waiters = identityProofs.Values.ToArray();
      identityProofs.Clear();
      ClearNotificationQueue();
      foreach (TaskCompletionSource<string> waiter in waiters) waiter.TrySetResult("");
   }

   private void ClearNotificationQueue()
   {
      // Only call keys are forgotten, so other seen keys keep suppressing duplicates.
      string[] queuedCalls = seenNotifications.Where(key => key.Contains("|call:")).ToArray();
      foreach (string key in queuedCalls) seenNotifications.Remove(key);
      pendingNotifications.Clear();
      // A modal bridge that outlives the account that detonated it must not
      // turn into a late click on another/relogged-in customer.
      foreach (TaskCompletionSource<NotificationActionResult> actionResponse in notificationActions.Values.ToArray())
         actionResponse.TrySetResult(new NotificationActionResult { Error = "Акаунт або сторінка змінилися. Відкрийте застосунок." });
      notificationActions.Clear();
      if (notificationTimer != null)
      {
         notificationTimer.Stop();
         notificationTimer = null;
      }
      // Takes a snapshot and clears the list before closing the cards, so closing cannot change
      // the list being iterated.
      DesktopNotificationCard[] cards = visibleNotifications.ToArray();
      visibleNotifications.Clear();
      foreach (DesktopNotificationCard card in cards) card.Close();
   }

   internal bool NotificationHasDraft(bool forNavigation = false) => visibleNotifications.Any(card =>
      // Toast geometry must never outlive its owning page. Message text is
      // only page data, however, so it must not hold a local window hostage.
      forNavigation ? card.BlocksNavigation
                    : card.HasDraft);

   /// <summary>
   /// Returns false while any card has a draft, a visible call has not yet expired, or a queued
   /// call is accepted by CurrentNotification.
   /// </summary>
   internal bool NotificationWorkIsSafe() => !visibleNotifications.Any(card => card.HasDraft || (card.Item.Kind == "call" && card.Item.ExpiresUtc > DateTime.UtcNow)) &&
                                             !pendingNotifications.Any(item => item.Kind == "call" && CurrentNotification(item));

   /// <summary>
   /// A missing key or a non-string value gives an empty string.
   /// </summary>
   private static string Value(Dictionary<string, object> data, string key) =>
      data.TryGetValue(key, out object value) && value is string ? (string)value : "";

   internal static bool NotificationTarget(string value)
   {
      // No encoded whitespace or control byte may alter the app-owned contract.
      if (!Policy.Trusted(value) || value.Length > 2048 || value.Any(c => c <= ' ' || c == 127)) return false;
      Uri uri = new Uri(value);
      // Only the root or /index.php without a fragment is accepted. With no query, the target is
      // valid as it stands.
      if ((uri.AbsolutePath != "/" && uri.AbsolutePath != "/index.php") || uri.Fragment != "") return false;
      var query = HttpUtility.ParseQueryString(uri.Query);
      if (query.Count == 0) return true;
      // The id key is open for notifications and with for messages. Any other p value is rejected.
      string page = query["p"], key = page == "notifications" ? "open" : "with";
      if (page != "messages" && page != "notifications") return false;
      // Each name may appear exactly once. HttpUtility reports a bare value without "=" under a
      // null name, which is rejected.
      foreach (string name in query.AllKeys) if (name == null || query.GetValues(name).Length != 1 || (name != "p" && name != key && name != "sv_sig")) return false;
      string id = query[key], signature = query["sv_sig"];
      // Without an id, only p alone is allowed, such as "?p=messages".
      if (id == null) return query.Count == 1;
      if (!Regex.IsMatch(id, "\\A[1-9][0-9]{0,12}\\z")) return false;
      // An id without a signature passes only for messages, for example "?p=messages&with=42".
      // "?p=notifications&open=7" needs sv_sig in the v1.N.N.64-hex form.
      if (signature == null) return page == "messages" && query.Count == 2;
      return query.Count == 3 && Regex.IsMatch(signature, "\\Av1\\.[1-9][0-9]{0,10}\\.[1-9][0-9]{0,10}\\.[a-f0-9]{64}\\z");
   }

   private static bool HasAction(Dictionary<string, object> data, string action)
   {
      // A string is rejected explicitly because it is itself enumerable as characters.
      if (!data.TryGetValue("actions", out object value) || value is string) return false;
      System.Collections.IEnumerable actions = value as System.Collections.IEnumerable;
      if (actions == null) return false;
      int count = 0;
      foreach (object item in actions)
      {
         // Returns true if action is among the first four items. Reaching a fifth item returns
         // false.
         if (++count > 4) return false;
         if (item is string && (string)item == action) return true;
      }
      return false;
   }

   /// <summary>
   /// Removes control characters except newline, then truncates to limit. Null becomes an empty
   /// string.
   /// </summary>
   private static string Clean(string value, int limit) => new string((value ?? "").Where(c => !Char.IsControl(c) || c == '\n').Take(limit).ToArray());

   private async void BridgeMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
   {
      // Accepts messages only from this window's own CoreWebView2, only while
      // notificationBridgeProofActive is set, and only from an origin page whose URL starts with
      // "/index.php?p=" (case-insensitive).
      if (disposed || sender != view.CoreWebView2 || !notificationBridgeProofActive || !e.Source.StartsWith(Policy.Origin + "/index.php?p=", StringComparison.OrdinalIgnoreCase)) return;
      try
      {
         // The payload may be wrapped under "data". Otherwise the top-level object is used.
         Dictionary<string, object> raw = JsonSerializer.Deserialize<Dictionary<string, object>>(e.WebMessageAsJson), data = raw != null && raw.TryGetValue("data", out object inner) && inner is Dictionary<string, object> map ? map : raw;
         string type = Value(data, "type"), id = Value(data, "id");
         // Only the call type is handled, with an id made of one of the listed prefixes followed
         // by digits.
         if (!(type == "call" && Regex.IsMatch(id, "\\A(SolleniaQA|svq|wv)[0-9]+\\z"))) return;
         NotificationActionResult result = await ExecuteNotificationAction(data);
         // A failure to release the referenced object is ignored, so the reply below is still
         // sent.
         try { await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.releaseObject", JsonSerializer.Serialize(new Dictionary<string, object> { { "objectId", Value(raw ?? data, "sv_ref") } })); } catch { }
         sender?.GetType().GetMethod("PostWebMessageAsString").Invoke(sender, new object[] { JsonSerializer.Serialize(result) });
      }
      catch { }
   }

   private void CancelCallNotification(string id)
   {
      // The dismissal is recorded for the current account, and the seen key is removed.
      incomingCallDismissals.Remember(notificationAccount, id);
      seenNotifications.Remove(notificationAccount + "|" + id);
      NotificationItem[] remaining = pendingNotifications.Where(item => !(item.Kind == "call" && item.Id == id && item.Account == notificationAccount)).ToArray();
      pendingNotifications.Clear();
      // The queue is rebuilt without matching calls because a Queue cannot remove items from its
      // middle.
      foreach (NotificationItem item in remaining) pendingNotifications.Enqueue(item);
      DesktopNotificationCard[] calls = visibleNotifications.Where(card => card.Item.Kind == "call" && card.Item.Id == id && card.Item.Account == notificationAccount).ToArray();
      // Matching cards are marked expired before FinishNotification, so they no longer count as
      // live calls in NotificationWorkIsSafe.
      foreach (DesktopNotificationCard card in calls) { card.Item.ExpiresUtc = DateTime.MinValue; FinishNotification(card, card.Item); }
   }
}
