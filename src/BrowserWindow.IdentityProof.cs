/*
 * Confirms which account is signed in by sending a fresh random challenge into the page and
 * waiting for its answer, and runs a QA self-test of account-scoped notifications. The proof
 * registers a TaskCompletionSource under the challenge in identityProofs, which another handler
 * must complete with an account name, and the entry is removed on every exit path. The QA routine
 * posts synthetic web messages through PostScriptMessageAsync and checks shared notification state
 * after each one, returning false at the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using Microsoft.Web.WebView2.Core;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : System.Windows.Window
    {
        private async Task<bool> ConfirmSignedInAccountAsync(string account)
        {
            // Returns false before any script runs if the view is not ready or the current source
            // fails the policy check.
            if (!Ready || !Policy.Trusted(view.CoreWebView2.Source)) return false;
            var challenge = Guid.NewGuid().ToString("N");
            // The epoch is captured so an answer that arrives after the document changed is
            // rejected below, even when the account matches.
            var epoch = documentEpoch;
            var answer = new TaskCompletionSource<string>();
            identityProofs[challenge] = answer;
            try
            {
                // The page function is called only if it is defined; when it is missing nothing
                // completes the answer, so the wait ends by timeout.
                await view.CoreWebView2.ExecuteScriptAsync("if(typeof solleniaHostIdentityProof==='function')solleniaHostIdentityProof('" + challenge + "');");
                // Waits at most 9000 ms; if the delay finishes first, there was no answer.
                var completed = await Task.WhenAny(answer.Task, Task.Delay(9000));
                // Success needs all four: the answer came first, it exactly equals the account,
                // the epoch is unchanged and the view is still ready.
                if (completed == answer.Task && await answer.Task == account && epoch == documentEpoch && Ready) return true;
                status.Text = "Не вдалося підтвердити поточний акаунт. Відкрийте потрібний розділ у застосунку.";
                return false;
            }
            catch
            {
                // A script or wait failure counts as unconfirmed and leaves the status text
                // unchanged.
                return false;
            }
            finally
            {
                identityProofs.Remove(challenge);
            }
        }
        private async Task PostScriptMessageAsync(string payload)
        {
            await view.CoreWebView2.ExecuteScriptAsync("chrome.webview.postMessage(" + payload + ")");
            // Gives the posted message 150 ms to be handled before callers inspect the resulting
            // state.
            await Task.Delay(150);
        }
        private async Task<bool> QaProfileScopedNotificationsAsync()
        {
            if (!qa || !Ready) return false;
            var serializer = new JavaScriptSerializer();
            var documentPayload = await view.CoreWebView2.ExecuteScriptAsync("solleniaHostInfo.documentId");
            var doc = serializer.Deserialize<string>(documentPayload);
            Func<string,Task> deliver = PostScriptMessageAsync;
            Func<string,string> payload = account => serializer.Serialize(new { type = "sollenia.notification.session", version = 1, documentId = doc, account = account });
            await deliver(payload("111"));
            // A session message for account 111 must make it the active notification account
            // before notifications are tested.
            if (notificationAccount != "111") return false;
            var messageNotification = new { type = "sollenia.notification", version = 1, documentId = doc, account = "222", id = "message:qa-account", sender = "Synthetic", preview = "Fixture", url = Policy.Origin + "/?p=messages&with=1", requiresUserClick = true };
            var accepted = QaNotificationsAccepted;
            await deliver(serializer.Serialize(messageNotification));
            // A notification for 222 while 111 is active must not raise the accepted count or be
            // recorded; seen keys are "account|id".
            if (QaNotificationsAccepted != accepted || seenNotifications.Contains("222|message:qa-account")) return false;
            // A notification carrying a stale document id must be ignored.
            await deliver(serializer.Serialize(new { type = "sollenia.notification", version = 1, documentId = "stale-document-id", account = "111", id = "message:qa-stale", sender = "Synthetic", preview = "Fixture", url = Policy.Origin + "/?p=messages&with=1", requiresUserClick = true }));
            if (seenNotifications.Contains("111|message:qa-stale")) return false;
            // A notification whose URL leads to the logout page must not be recorded.
            await deliver(serializer.Serialize(new { type = "sollenia.notification", version = 1, documentId = doc, account = "111", id = "message:qa-link", sender = "Synthetic", preview = "Fixture", url = Policy.Origin + "/?p=logout", requiresUserClick = true }));
            if (seenNotifications.Contains("111|message:qa-link")) return false;
            var duplicatePayload = serializer.Serialize(new { type = "sollenia.notification", version = 1, documentId = doc, account = "111", id = "message:qa-dedupe", sender = "Synthetic", preview = "Fixture", url = Policy.Origin + "/?p=messages&with=1", requiresUserClick = true });
            await deliver(duplicatePayload);
            await deliver(duplicatePayload);
            // The same payload sent twice must count once: accepted rises by exactly 1.
            if (!seenNotifications.Contains("111|message:qa-dedupe") || QaNotificationsAccepted != accepted + 1) return false;
            var unrelatedAnswer = new TaskCompletionSource<string>();
            identityProofs["fixture-proof"] = unrelatedAnswer;
            var unrelatedCompletion = unrelatedAnswer.Task.ContinueWith(OnIdentity, TaskContinuationOptions.ExecuteSynchronously);
            pendingNotifications.Enqueue(new NotificationItem { Account = "111", Id = "message:queued", Url = Policy.Origin + "/?p=messages&with=1", Epoch = notificationGeneration });
            // With a proof pending and a notification queued, building and closing a second window
            // must complete the proof and empty identityProofs, pendingNotifications and
            // notificationAccount.
            var replacement = new BrowserWindow(true, true, dataPath, environment, preferences);
            replacement.InvalidateProfileNotifications();
            replacement.closingConfirmed = true;
            replacement.Close();
            await unrelatedCompletion;
            if (!unrelatedAnswer.Task.IsCompleted || identityProofs.Count != 0 || pendingNotifications.Count != 0 || notificationAccount != "") return false;
            // After switching to 222, resending the 111 payload must leave the accepted count
            // unchanged.
            await deliver(payload("222"));
            await deliver(duplicatePayload);
            var result = notificationAccount == "222" && QaNotificationsAccepted == accepted + 1;
            // Runs after the result is computed, whether the checks passed or not.
            InvalidateNotifications();
            return result;
        }
    }
}
