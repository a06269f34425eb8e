using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : Window
    {
        // Names the callers use for members that stand in the other files under another name.
        private Uri StartUri { get { return new Uri(Policy.AfterLogin); } }
        private Task<bool> ConfirmLeaveHomeEditorAsync() { return MayLeave(); }
        internal Task<Dictionary<string, object>> RunRichQa(string directory) { return RunQaSelfTests(directory); }
        private Task QaReadingConversation(Dictionary<string, object> checks, string doc) { return ExactReadingConversationGateAsync(checks, doc); }
        private Task QaConcurrentNotifications(Dictionary<string, object> checks, string doc, Func<object, Task> post, string directory) { return RunNotificationQa(checks, doc, post, directory); }
        private Task QaCrossDeviceCallDismissals(Dictionary<string, object> checks, string doc, Func<object, Task> post) { return RunQaNotificationOwnership(checks, doc, post); }
        private Task QaNewCardActions(Dictionary<string, object> checks, string directory) { return SmokeAsync(checks, directory); }
        private void ServeQaResource(object sender, CoreWebView2WebResourceRequestedEventArgs args) { ServeIsolatedTestPage(sender, args); }

        /// <summary>
        /// Appends the failure to crash.log in the data folder; a log that cannot be written is
        /// skipped, so reporting never throws.
        /// </summary>
        private void WriteCrash(Exception error)
        {
            try { File.AppendAllText(Path.Combine(dataPath, "crash.log"), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + error + Environment.NewLine); }
            catch { }
        }

        /// <summary>
        /// Opens the address in the system browser, only when Policy.External accepts it.
        /// </summary>
        private static bool OpenExternal(string uri)
        {
            if (!Policy.External(uri)) return false;
            try
            {
                using (Process.Start(new ProcessStartInfo(uri) { UseShellExecute = true })) { }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// A frame whose address is empty or about:blank or about:srcdoc has no known source.
        /// </summary>
        private static bool IsUnknown(string source) { return string.IsNullOrEmpty(source) || source.StartsWith("about:", StringComparison.OrdinalIgnoreCase); }
        private void HistoryChangedHandler(object sender, object e) { UpdateButtons(); }
        private void WindowCloseRequestedHandler(object sender, object e) { if (popup) Close(); }

        /// <summary>
        /// A JavaScript literal of the value, as JavaScriptSerializer writes it.
        /// </summary>
        private static string JsonValue(object value) { return Sollenia.PlatformSupport.JsonSerializer.Serialize(value); }
        private bool Owns(BrowserWindow window) { return window.dataPath == dataPath && window.Ready; }
        private void ShowMessagesPanel() { ShowNextNotification(); }
        private void ShowToast(string text) { DownloadStatus(text); }

        private void SetDesktopPermission(string key, bool value)
        {
            preferences.Permissions[key] = value;
            preferences.Save();
            PublishNotificationState();
            SetHostNotificationState();
            if (!NotificationsEnabled) ClearNotificationQueue();
        }

        /// <summary>
        /// Runs the script only in the top-level portal document; anywhere else it gives null.
        /// </summary>
        private static string VisibleDocument(string script) { return "(window===top&&location.origin===" + JsonValue(Policy.Origin) + "?" + script + ":null)"; }

        /// <summary>
        /// Without a signed-in session the page is the login page; the check is refused with the
        /// given message instead of being run there.
        /// </summary>
        private Task<string> RequireLogin(string script, string message)
        {
            if (!Ready || notificationAccount == "") throw new InvalidOperationException(message);
            return view.CoreWebView2.ExecuteScriptAsync(script);
        }

        /// <summary>
        /// Only a JSON true or false within the time limit counts; anything else throws.
        /// </summary>
        private static async Task<bool> CheckedBoolean(Task<string> request, int seconds)
        {
            if (await Task.WhenAny(request, Task.Delay(TimeSpan.FromSeconds(seconds))) != request) throw new TimeoutException();
            string raw = await request;
            if (raw != "true" && raw != "false") throw new InvalidDataException("boolean");
            return raw == "true";
        }

        private bool notificationBridgeProofActive;
        private Task<NotificationActionResult> ExecuteNotificationAction(Dictionary<string, object> data)
        {
            DesktopNotificationCard card = visibleNotifications.FirstOrDefault(candidate => candidate.Item.Id == Value(data, "id"));
            if (card == null) return Task.FromResult(new NotificationActionResult { Error = "Це сповіщення вже не актуальне. Відкрийте чат." });
            return PerformNotificationAction(card.Item, Value(data, "action"), Value(data, "text"));
        }

        private static bool IsAllowedMedium(CoreWebView2PermissionKind kind) { return kind == CoreWebView2PermissionKind.Camera || kind == CoreWebView2PermissionKind.Microphone; }
        private static void NativeTrace(string text) { Trace.WriteLine(text); }
        private async Task EvaluateSilentStateAsync(TimeSpan limit)
        {
            PublishNotificationState();
            await Task.Delay(limit);
        }

        // QA: the document of the group suite, its sample notices and its wait conditions.
        private string qaDocument = "";
        private Task QaQueuedGroupNotifications(Dictionary<string, object> checks, string doc, Func<object, Task> post)
        {
            qaDocument = doc;
            return RunGroupNotificationQa(checks, doc, post);
        }
        private object Desktop(string title, int id, string group = null)
        {
            return new
            {
                schema = 1, type = "sollenia.notification", documentId = qaDocument, account = "7", id = "notification:" + id, kind = "notification",
                title = title, body = "Групове сповіщення · локальна перевірка",
                url = Policy.Origin + "/?p=notifications&open=" + id + "&sv_sig=v1.1.9999999999." + new string('a', 64),
                conversationType = group == null ? "" : "group", conversationId = group ?? ""
            };
        }
        private bool WindowInForeground() { return IsVisible && IsActive && WindowState != WindowState.Minimized; }
        private bool HasTwoNotifications() { return visibleNotifications.Count == 2; }
        private static bool IsGroupNotice(DesktopNotificationCard card) { return card.Item.ConversationType == "group"; }
        private bool HasThreeNotifications() { return visibleNotifications.Count == 3; }
        private bool HasNoNotification() { return visibleNotifications.Count == 0; }
        private bool QaNotificationsReady { get { return Ready && view.CoreWebView2.Source == lastGood && pendingNotifications.Count == 0 && visibleNotifications.Count == 0; } }
        private bool QaActionsReady { get { return ticket != null && ticket.IsVisible && ticket.QaReplyVisible && !ticket.QaBusy; } }
        private static void OnIdentity(Task<string> proof) { var observed = proof.Exception; }
    }
}
