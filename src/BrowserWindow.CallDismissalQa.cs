/*
 * Runs a scripted check of call-notification dismissal, posting call reports and callend events
 * through the given post delegate and recording each outcome as a boolean in checks. Each step
 * posts messages for an account, then either waits a fixed delay or polls WaitQa until ticket
 * shows the expected id, and compares QaNotificationsAccepted and visibleNotifications.Count
 * against a saved value. The steps depend on their order, because later steps reuse ids and
 * accounts that earlier steps dismissed, and on the session messages posted in between for account
 * 7 or 8.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using Application = System.Windows.Application;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : Window
    {
        /// <summary>
        /// Fills checks with named results; doc is the document id put into every report and into
        /// every event except one, and post delivers each anonymous object.
        /// </summary>
        private async Task RunQaNotificationOwnership(Dictionary<string, object> checks, string doc, Func<object, Task> post)
        {
            var syncBegin = "call:ca000000000000000000000000000001";
            var syncEnd = "call:cb000000000000000000000000000002";
            var syncCancel = "call:cc000000000000000000000000000003";
            var staleCancel = "call:cd000000000000000000000000000004";
            // Current Unix time in whole seconds plus 90, so a run starting at 1,000,000 seconds
            // gives reports with expiresAt 1,000,090.
            var expiry = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + 90;

            // Builds a call report in which only account and id vary; doc, expiry, url, text and
            // actions are the same for every report.
            Func<string, string, object> callReport = delegate (string account, string id)
            {
                return new
                {
                    schema = 1,
                    type = "sollenia.notification",
                    kind = "call",
                    id = id,
                    account = account,
                    documentId = doc,
                    expiresAt = expiry,
                    url = Policy.Origin + "/?p=messages&with=42",
                    title = "Синхронизированный",
                    body = "Готово",
                    actions = new[] { "answer" }
                };
            };
            // Builds a callend event; unlike callReport it takes the document id, so one step can
            // send a value that differs from doc.
            Func<string, string, string, object> syncEvent = delegate (string account, string id, string documentId)
            {
                return new
                {
                    schema = 1,
                    type = "sollenia.notification.callend",
                    account = account,
                    id = id,
                    documentId = documentId
                };
            };

            // The callend for syncBegin is posted before any report with that id, so the report
            // that follows tests whether an earlier dismissal blocks a later arrival.
            await post(syncEvent("7", syncBegin, doc));
            // Saved accepted count; each check that expects a rejection compares against the most
            // recent saved value.
            var acceptedBeforeSyncBegin = QaNotificationsAccepted;
            await post(callReport("7", syncBegin));
            // A rejected report raises nothing to wait for, so a fixed delay is used here instead
            // of WaitQa.
            await Task.Delay(150);
            checks["syncEndBeforeCallRejectsLateArrival"] =
                QaNotificationsAccepted == acceptedBeforeSyncBegin && visibleNotifications.Count == 0;
            // The dismissal must survive InvalidateNotifications and a new session message for
            // account 7; the count is not saved again, so any acceptance since the first save
            // fails this check.
            InvalidateNotifications();
            await post(new
            {
                schema = 1,
                type = "sollenia.notification.session",
                documentId = doc,
                account = "7"
            });
            await post(callReport("7", syncBegin));
            await Task.Delay(100);
            checks["syncDismissalSurvivesNavigationInvalidation"] =
                QaNotificationsAccepted == acceptedBeforeSyncBegin && visibleNotifications.Count == 0;

            await post(callReport("7", syncEnd));
            // After the wait, the check reads ticket again, so it records false if a different
            // card is showing.
            await WaitQa(() => ticket != null && ticket.Item.Id == "call:cb000000000000000000000000000002", 5000);
            checks["syncDifferentNewCallStillRings"] = ticket.Item.Id == syncEnd;
            // Hand-built item with the same account, id, document and current
            // notificationGeneration as the showing card, so CurrentNotification can be asked
            // about it both before and after the dismissal.
            var syncPreparing = new NotificationItem
            {
                Account = "7",
                Id = syncEnd,
                Kind = "call",
                DocumentId = doc,
                Epoch = notificationGeneration,
                ExpiresUtc = DateTime.UtcNow.AddSeconds(60)
            };
            // The result and the card reference are both taken before the callend, because the
            // check needs the card that was open at that moment.
            var cancelledPreparingCurrent = CurrentNotification(syncPreparing);
            var cancelledPreparingCard = ticket;
            await post(syncEvent("7", syncEnd, doc));
            checks["syncCancellationInvalidatesAlreadyPreparingItem"] =
                cancelledPreparingCurrent &&
                !CurrentNotification(syncPreparing) &&
                cancelledPreparingCard.IsClosed;
            // Saved again so that only acceptances caused by the duplicate report below count
            // against the check.
            acceptedBeforeSyncBegin = QaNotificationsAccepted;
            await post(callReport("7", syncEnd));
            await Task.Delay(100);
            checks["syncDuplicateAfterCancellationCannotReopenCard"] =
                QaNotificationsAccepted == acceptedBeforeSyncBegin && visibleNotifications.Count == 0;

            // The callend names account 8 while the report is for account 7, so the syncCancel
            // card is still expected to appear.
            await post(syncEvent("8", syncCancel, doc));
            await post(callReport("7", syncCancel));
            await WaitQa(() => ticket != null && ticket.Item.Id == "call:cc000000000000000000000000000003", 5000);
            checks["syncWrongAccountCancellationRejected"] = ticket.Item.Id == syncCancel;

            // Clears the syncCancel card, then sends a callend for staleCancel whose document id
            // is not doc; the staleCancel report is still expected to ring.
            await post(syncEvent("7", syncCancel, doc));
            await post(syncEvent("7", staleCancel, "stale-document-id-12345"));
            await post(callReport("7", staleCancel));
            await WaitQa(() => ticket != null && ticket.Item.Id == "call:cd000000000000000000000000000004", 5000);
            checks["syncStaleDocumentCancellationRejected"] = ticket.Item.Id == staleCancel;

            await post(syncEvent("7", staleCancel, doc));

            // A session message for account 8, then a report reusing syncBegin, which account 7
            // dismissed; the wait also requires the card's Account to be 8.
            await post(new
            {
                schema = 1,
                type = "sollenia.notification.session",
                documentId = doc,
                account = "8"
            });
            await post(callReport("8", syncBegin));
            await WaitQa(() => ticket != null && ticket.Item.Account == "8" && ticket.Item.Id == "call:ca000000000000000000000000000001", 5000);
            checks["syncDismissalDoesNotLeakBetweenAccounts"] =
                ticket.Item.Account == "8" && ticket.Item.Id == syncBegin;
            await post(syncEvent("8", syncBegin, doc));

            // Back on account 7, syncBegin is sent again with a newly saved count, so the check
            // passes only if account 7's earlier dismissal still blocks it.
            await post(new
            {
                schema = 1,
                type = "sollenia.notification.session",
                documentId = doc,
                account = "7"
            });
            acceptedBeforeSyncBegin = QaNotificationsAccepted;
            await post(callReport("7", syncBegin));
            await Task.Delay(100);
            checks["syncReturningAccountRetainsOwnDismissal"] =
                QaNotificationsAccepted == acceptedBeforeSyncBegin && visibleNotifications.Count == 0;
        }
    }
}
