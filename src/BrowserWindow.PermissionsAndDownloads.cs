/*
 * Handles a browser window's WebView2 events for pop-ups, site permission requests and downloads,
 * and reads the page's work state to decide whether closing should be held back. Each event
 * handler first marks the event handled or sets a deny or cancel default. It then takes a deferral
 * so it can await a new window or a dialog, and completes that deferral in a finally block.
 * Permission prompts are serialized through a gate held on the shared preferences object and
 * re-check the trusted context after each await, because the page may navigate meanwhile. The
 * page-work readers treat any doubtful script result as busy.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : Window
    {
        private async Task CheckForUpdatesFromMenu()
        {
            // Starting the check before ShowSettings lets the settings view open at once while the
            // check runs; the later await still surfaces its exceptions to the caller.
            Task check = CheckForUpdates(true);
            ShowSettings();
            await check;
        }

        private async void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs e)
        {
            // Handled is set before any early return so WebView2 never opens its own default
            // window for a blocked or external request.
            e.Handled = true;
            if (!e.IsUserInitiated)
            {
                status.Text = "Автоматичне спливаюче вікно заблоковано.";
                return;
            }
            if (!Policy.Trusted(e.Uri) && !Policy.TrustedBlob(e.Uri) && e.Uri != "about:blank")
            {
                OfferExternal(e.Uri);
                return;
            }
            // The deferral keeps the request pending while the child initializes; the finally
            // block completes it on every path so the request cannot stay open.
            CoreWebView2Deferral deferral = e.GetDeferral();
            BrowserWindow child = null;
            try
            {
                try
                {
                    child = new BrowserWindow(qa, true, dataPath, environment, preferences);
                    child.Show();
                    await child.Initialize(false);
                    // The child's core is handed over only if it finished initializing and this
                    // window was not disposed during the await; otherwise the child is closed so
                    // no empty window is left behind.
                    if (child.Ready && !disposed) e.NewWindow = child.view.CoreWebView2;
                    else if (child != null) child.Close();
                }
                catch
                {
                    if (child != null) child.Close();
                    status.Text = "Не вдалося відкрити додаткове вікно.";
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        private async void OnPermissionRequested(object sender, CoreWebView2PermissionRequestedEventArgs e)
        {
            CoreWebView2 core = sender as CoreWebView2;
            string requestUri = e.Uri;
            // Deny with SavesInProfile false is the result of every early return and failure, and
            // WebView2 keeps nothing itself; remembered choices live only in
            // preferences.Permissions.
            e.SavesInProfile = false;
            e.State = CoreWebView2PermissionState.Deny;
            if (core == null || !TrustedPermissionContext(core, requestUri) || !Policy.PermissionSupported(e.PermissionKind))
            {
                if (e.PermissionKind == CoreWebView2PermissionKind.Notifications)
                    status.Text = "Сповіщеннями керує застосунок Windows.";
                return;
            }
            // QA windows never prompt and keep the Deny already set.
            if (qa) return;
            CoreWebView2Deferral deferral = e.GetDeferral();
            bool gateTaken = false;
            try
            {
                try
                {
                    // The gate belongs to preferences, which child windows are also given, so
                    // concurrent prompts run one at a time and a choice remembered by one is found
                    // by the next.
                    await preferences.PermissionGate.WaitAsync();
                    // gateTaken records ownership so the finally block releases only a gate this
                    // call actually acquired.
                    gateTaken = true;
                    if (!TrustedPermissionContext(core, requestUri)) return;
                    // The key uses the policy's origin rather than the request URI, so a camera
                    // request becomes Policy.Origin followed by "|Camera".
                    string key = Policy.Origin + "|" + e.PermissionKind;
                    bool remembered;
                    if (preferences.Permissions.TryGetValue(key, out remembered))
                    {
                        // A stored Allow is applied only if the request still comes from a trusted
                        // context after the wait on the gate.
                        if (TrustedPermissionContext(core, requestUri))
                            e.State = remembered ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                        return;
                    }
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (!TrustedPermissionContext(core, requestUri)) return;
                        Window dialog = new Window
                        {
                            Title = "Дозвіл для сайту",
                            Owner = this,
                            Width = 440,
                            Height = 255,
                            ResizeMode = ResizeMode.NoResize,
                            WindowStartupLocation = WindowStartupLocation.CenterOwner,
                            FontFamily = FontFamily,
                            FontSize = 15
                        };
                        StackPanel panel = new StackPanel { Margin = new Thickness(24) };
                        panel.Children.Add(new TextBlock
                        {
                            Text = "Сайт portal.example просить доступ до " + Policy.PermissionName(e.PermissionKind) + ".",
                            TextWrapping = TextWrapping.Wrap,
                            Margin = new Thickness(0, 0, 0, 18)
                        });
                        CheckBox remember = new CheckBox
                        {
                            Content = "Запам’ятати рішення для цього сайту",
                            Margin = new Thickness(0, 0, 0, 18)
                        };
                        panel.Children.Add(remember);
                        StackPanel buttons = new StackPanel
                        {
                            Orientation = Orientation.Horizontal,
                            HorizontalAlignment = HorizontalAlignment.Right
                        };
                        // allow stays false unless the allow button is pressed, so closing the
                        // dialog from the title bar counts as a denial.
                        bool allow = false;
                        buttons.Children.Add(Tool("Заборонити", () => dialog.DialogResult = false));
                        buttons.Children.Add(Tool("Дозволити", () =>
                        {
                            allow = true;
                            dialog.DialogResult = true;
                        }));
                        panel.Children.Add(buttons);
                        dialog.Content = panel;
                        dialog.ShowDialog();
                        // ShowDialog runs a nested message loop, so the frame may have navigated
                        // while the dialog was open; the decision is dropped if so.
                        if (!TrustedPermissionContext(core, requestUri)) return;
                        e.State = allow ? CoreWebView2PermissionState.Allow : CoreWebView2PermissionState.Deny;
                        // Only a ticked box stores the choice; if saving fails the choice still
                        // applies to this request, and the status line says it was not kept.
                        if (remember.IsChecked == true)
                        {
                            preferences.Permissions[key] = allow;
                            if (!preferences.Save())
                                status.Text = "Рішення діє зараз, але його не вдалося зберегти.";
                        }
                    });
                }
                catch
                {
                    // Any exception, including one from the dialog, falls back to Deny before the
                    // gate is released and the deferral completed.
                    e.State = CoreWebView2PermissionState.Deny;
                }
            }
            finally
            {
                if (gateTaken) preferences.PermissionGate.Release();
                deferral.Complete();
            }
        }

        private async void OnDownloadStarting(object sender, CoreWebView2DownloadStartingEventArgs e)
        {
            e.Handled = true;
            // The download stays cancelled unless the save dialog is confirmed, so every early
            // return below cancels it.
            e.Cancel = true;
            // A download whose URI equals the latest navigation is that navigation turning into a
            // file; its id and the last good page are recorded, and a download-abort notice for
            // the same navigation is hidden.
            if (string.Equals(latestNavigationUri, e.DownloadOperation.Uri, StringComparison.Ordinal))
            {
                downloadNavigationId = latestNavigationId;
                failedTarget = lastGood;
                if (noticeIsDownloadAbort && noticeNavigationId == downloadNavigationId) HideNotice();
            }
            if (!Policy.Download(e.DownloadOperation.Uri) || !Ready || !Policy.Trusted(view.CoreWebView2.Source) || qa)
            {
                DownloadStatus("Завантаження скасовано. Сторінка залишається відкритою.");
                return;
            }
            CoreWebView2Deferral deferral = e.GetDeferral();
            try
            {
                try
                {
                    await Dispatcher.InvokeAsync(() =>
                    {
                        if (disposed) return;
                        string fileName = Path.GetFileName(e.ResultFilePath);
                        // Falls back to a plain name when WebView2 proposes a path without a
                        // usable file name.
                        if (string.IsNullOrWhiteSpace(fileName)) fileName = "download";
                        SaveFileDialog dialog = new SaveFileDialog
                        {
                            FileName = fileName,
                            Title = "Зберегти файл",
                            OverwritePrompt = true,
                            CheckPathExists = true,
                            AddExtension = false
                        };
                        // Cancelling or closing the dialog leaves Cancel true, so nothing is
                        // written.
                        if (dialog.ShowDialog(this) != true)
                        {
                            DownloadStatus("Завантаження скасовано. Сторінка залишається відкритою.");
                            return;
                        }
                        e.ResultFilePath = dialog.FileName;
                        e.Cancel = false;
                        DownloadStatus("Завантаження почалося. Перебіг доступний у меню застосунку → Завантаження.");
                        // The handler checks disposed on every state change and reports only the
                        // Completed and Interrupted states.
                        e.DownloadOperation.StateChanged += (s, args) =>
                        {
                            if (disposed) return;
                            CoreWebView2DownloadOperation operation = e.DownloadOperation;
                            if (operation.State == CoreWebView2DownloadState.Completed)
                                DownloadStatus("Файл завантажено. Відкрити його можна вручну.");
                            else if (operation.State == CoreWebView2DownloadState.Interrupted)
                                DownloadStatus("Завантаження перервано або скасовано. Сторінка залишається відкритою.");
                        };
                    });
                }
                catch
                {
                    // Cancel is restored here because an exception may come after it was cleared.
                    e.Cancel = true;
                    DownloadStatus("Не вдалося зберегти файл.");
                }
            }
            finally
            {
                deferral.Complete();
            }
        }

        private async Task<PageWorkState> ReadPageWork()
        {
            // Without a ready view or a trusted page there is nothing to read, so a fresh default
            // state is returned instead of a busy one.
            if (!Ready || !Policy.Trusted(view.CoreWebView2.Source))
                return new PageWorkState();
            CoreWebView2 core = view.CoreWebView2;
            // The navigation count, URL and core are captured before the script await so the
            // result can be checked against the page as it is afterwards.
            int expectedNavigation = navigationCount;
            string url = core.Source;
            try
            {
                var serializer = new JavaScriptSerializer();
                string raw = await core.ExecuteScriptAsync(PageWorkStateScript);
                PageWorkState state = serializer.Deserialize<PageWorkState>(raw);
                // Any mismatch means the answer may belong to another document; for example, a
                // navigation during the script raises navigationCount, and the page is reported as
                // busy instead of trusting the stale reply.
                if (state == null || state.DocumentId == null
                    || state.DocumentId.Length < 12 || state.DocumentId.Length > 100
                    || state.DocumentUrl != url || !Ready
                    || expectedNavigation != navigationCount
                    || !object.ReferenceEquals(core, view.CoreWebView2)
                    || core.Source != url)
                    return new PageWorkState { Busy = true };
                return state;
            }
            catch
            {
                // Script or deserialization failures are also reported as busy.
                return new PageWorkState { Busy = true };
            }
        }

        private async Task<bool> ChildrenWorkBlock()
        {
            // A notification draft blocks at once, and the short circuit skips the page script.
            if (NotificationHasDraft(true)) return true;
            PageWorkState state = await ReadPageWork();
            return state.Busy || state.EditorDirty || state.OtherDirty;
        }
    }
}
