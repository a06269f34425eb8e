/*
 * Handles clicks and quick actions on notifications, and decides whether to show one at all, by
 * working with the page loaded in this window's WebView2. Because the user or page may replace the
 * notification while any await is pending, each path re-checks CurrentNotification after its
 * awaits. Quick actions are matched to their answers through notificationActions: a fresh request
 * id keys a TaskCompletionSource that must be completed under that key within twenty seconds, and
 * the entry is always removed afterwards. DisplayUnlessReading first asks every owned window
 * whether that conversation is already on screen.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Web;

namespace Sollenia.SharedUi {
    internal sealed partial class BrowserWindow : Window {
        async Task<bool> ActivateNotification(NotificationItem item) {
            if (!CurrentNotification(item) || !NotificationTarget(item.Url)) return false;
            RestoreWindow();
            // Test notifications skip the account check; all others must match the signed-in
            // account before navigating.
            if (!item.Test && !await ConfirmSignedInAccountAsync(item.Account)) return false;
            if (!await MayLeave(false)) return false;
            // Re-checked because the two awaits above may have let a newer notification replace
            // this one.
            if (!CurrentNotification(item)) return false;
            QaNotificationsClicked++;
            Go(item.Url);
            return true;
        }

        /// <summary>
        /// Returns a result whose Error is set on every refusal; Uncertain marks cases where the
        /// action may already have taken effect, so the user is told to check before retrying.
        /// </summary>
        async Task<NotificationActionResult> PerformNotificationAction(NotificationItem item, string action, string text) {
            if (!CurrentNotification(item) || !NotificationTarget(item.Url) || item.Test) return new NotificationActionResult { Error = "Це сповіщення вже не актуальне. Відкрийте чат." };
            bool writes = action == "answer" || action == "decline";
            // Each action needs its matching capability flag; an action named none of these four
            // passes this check but fails the next one.
            if (!((action != "reply" || item.CanReply) && (action != "read" || item.CanRead) && (action != "answer" || item.CanAnswer) && (action != "decline" || item.CanDecline)))
                return new NotificationActionResult { Error = "Дія недоступна для цього сповіщення." };
            // Answer and decline apply only to calls; reply and read only to ids like
            // "message:42", a positive integer with no leading zero, so "message:07" or
            // "message:0" is refused.
            if (!(writes && item.Kind == "call" || !writes && (action == "reply" || action == "read") && Regex.IsMatch(item.Id, "^message:[1-9][0-9]*$")))
                return new NotificationActionResult { Error = "Дія недоступна." };
            if (action == "reply" && (String.IsNullOrWhiteSpace(text) || text.Length > 3000))
                return new NotificationActionResult { Error = "Введіть відповідь до 3000 символів." };
            if (!await ConfirmSignedInAccountAsync(item.Account) || !CurrentNotification(item))
                return new NotificationActionResult { Error = "Не вдалося підтвердити акаунт. Відкрийте застосунок." };
            if (action == "answer") RestoreWindow();
            // Captured so a change of generation or account during the wait can be detected after
            // the response arrives.
            var generation = notificationGeneration;
            var requestId = Guid.NewGuid().ToString("N");
            var result = new TaskCompletionSource<NotificationActionResult>();
            notificationActions[requestId] = result;
            try {
                var serializer = new JavaScriptSerializer();
                var payload = serializer.Serialize(new {
                    requestId, doc = item.DocumentId, account = item.Account,
                    id = item.Id, action, text = action == "reply" ? text : ""
                });
                // The script runs the page function only in the top frame of the policy origin and
                // reports whether it ran; "true" is the JSON text of that boolean.
                var invoked = await view.CoreWebView2.ExecuteScriptAsync(
                    "(()=>{if(window===top&&location.origin==='" + Policy.Origin + "'&&typeof solleniaHostNotificationAction==='function'){solleniaHostNotificationAction(" + payload + ");return true;}return false;})()");
                if (invoked != "true") return new NotificationActionResult { Error = "Оновіть сторінку застосунку, щоб увімкнути швидкі дії." };
                // Twenty seconds; after a timeout the action may still complete in the page, so
                // the result is marked uncertain.
                var received = await Task.WhenAny(result.Task, Task.Delay(20000));
                if (received != result.Task) return new NotificationActionResult { Uncertain = true, Error = "Підтвердження не надійшло. Перевірте чат перед повторним надсиланням." };
                var response = await result.Task;
                if (generation != notificationGeneration || item.Account != notificationAccount)
                    return new NotificationActionResult { Uncertain = true, Error = "Акаунт змінився. Перевірте чат у потрібному акаунті." };
                return response;
            } catch {
                return new NotificationActionResult { Uncertain = true, Error = "Зв’язок перервався. Перевірте чат перед повторним надсиланням." };
            } finally {
                // Removing the entry means a later completion for this id finds nothing to
                // complete.
                notificationActions.Remove(requestId);
            }
        }

        async Task<bool> ReadingConversation(NotificationItem item) {
            if (item.Kind == "call" || item.Test || !CurrentNotification(item) || !NotificationTarget(item.Url)) return false;
            var type = ""; var target = "";
            var query = HttpUtility.ParseQueryString(new Uri(item.Url).Query);
            // A url with p=messages&with=15 on a message id yields a direct thread "15"; zero,
            // negatives or non-numbers leave type empty unless the group case applies.
            if (item.Id.StartsWith("message:", StringComparison.Ordinal) && query["p"] == "messages" && long.TryParse(query["with"], out var peer) && peer > 0) {
                type = "direct"; target = peer.ToString();
            } else if (item.Kind == "notification" && item.ConversationType == "group" && !string.IsNullOrEmpty(item.ConversationId)) {
                type = "group"; target = item.ConversationId;
            }
            if (type == "") return false;
            var payload = new JavaScriptSerializer().Serialize(new { account = item.Account, documentId = item.DocumentId, threadType = type, threadId = target });
            // Returns true only when a window both claims the conversation and still passes every
            // check below after the await.
            foreach (var host in System.Windows.Application.Current.Windows.OfType<BrowserWindow>().Where(Owns).ToArray()) {
                var core = host.view.CoreWebView2;
                var epoch = host.documentEpoch;
                var url = core.Source;
                if (!Policy.Trusted(url)) continue;
                try {
                    var result = await BoundedConversationRead(core.ExecuteScriptAsync(
                        "(()=>{try{return window===top&&typeof window.solleniaHostReadingConversation==='function'&&window.solleniaHostReadingConversation(" + payload + ")===true}catch(_){return false}})()"));
                    // The await can let the window reload, navigate, lose focus or swap its
                    // WebView, so each of these is verified again against the values captured
                    // before the call.
                    if (result == "true" && CurrentNotification(item) && host.documentEpoch == epoch && host.IsActive && host.IsVisible && host.WindowState != WindowState.Minimized && host.Ready && ReferenceEquals(host.view.CoreWebView2, core) && core.Source == url && Policy.Trusted(url)) return true;
                } catch {}
            }
            return false;
        }

        async void DisplayUnlessReading(NotificationItem item) {
            if (!CurrentNotification(item)) return;
            var reading = await ReadingConversation(item);
            if (!CurrentNotification(item) || !NotificationsEnabled || reading) return;
            DisplayNotification(item);
        }

        /// <summary>
        /// Caps a script call at 750 ms and turns timeouts and failures into "false", the same text
        /// a script returning false gives.
        /// </summary>
        static async Task<string> BoundedConversationRead(Task<string?> request) {
            var completed = await Task.WhenAny(request, Task.Delay(750));
            if (completed != request) {
                // Observes a later fault of the abandoned call so its exception is not left
                // unobserved.
                _ = request.ContinueWith(failed => { var ignored = failed.Exception; }, TaskContinuationOptions.OnlyOnFaulted);
                return "false";
            }
            try { return await request; } catch { return "false"; }
        }
    }
}
