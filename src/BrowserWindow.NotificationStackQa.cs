/*
 * Runs a scripted check of the notification stack inside the browser window and records each
 * outcome as a boolean in the checks dictionary. It sends payloads through the post delegate, then
 * awaits WaitQa conditions with a 5000 limit or reads stack state directly. Steps depend on order:
 * the first message card, held as compactTicket, gets a draft that almost every later check
 * inspects. The method also saves a PNG of the stack to the given directory and finally resets a
 * page-side array through the web view. Two small host classes count calls and return fixed
 * results.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : Window
    {
        /// <summary>
        /// Each check reads state left by earlier steps, so reordering or removing a post changes
        /// later results. doc tags every payload's documentId, and directory receives the PNG
        /// snapshot.
        /// </summary>
        internal async Task RunNotificationQa(Dictionary<string, object> checks, string doc, Func<object, Task> post, string directory)
        {
            // Captured at the start and used only in the last step, to reset __qaActions in the
            // page.
            var notificationWebView = view.CoreWebView2;

            RestoreWindow();
            Activate();
            view.Focus();
            await WaitQa(() => notificationStack.IsStandby, 5000);
            // Builds a message payload in which col picks the peer (with=42 or with=77) and id
            // becomes "message:"+id. The minute comes from the id, so 900 gives "21:00" and 914
            // gives "21:14".
            Func<int, bool, object> item = (id, col) => new
            {
                schema = 1,
                type = "sollenia.notification",
                documentId = doc,
                account = "7",
                id = "message:" + id,
                url = Policy.Origin + "/?p=messages&with=" + (col ? "42" : "77"),
                title = col ? "Ольга" : "Максим",
                body = col ? "Немає в мережі" : "Перше нове повідомлення може бути довгим, і воно не повинно штовхати Всі.",
                actions = new[] { "reply", "read" },
                time = "21:" + ((id - 900) % 60).ToString("00")
            };
            await post(item(900, true));
            // The card that ticket refers to after the first arrival is kept as compactTicket for
            // the rest of the run.
            await WaitQa(() => notificationStack.Count == 1 && ticket != null, 5000);
            var compactTicket = ticket;
            // Passes when width is at most 352, height is under 285 and the avatar is exactly 44.
            checks["compactMessageCard"] =
                compactTicket.ActualWidth <= 352 &&
                compactTicket.ActualHeight < 285 &&
                compactTicket.QaAvatarSize == 44d;
            checks["arrivalDoesNotActivateStack"] =
                IsActive &&
                !notificationStack.IsActive;
            // The draft is set and the method waits 60 ms before reading keyboard focus, so the
            // later focus comparison starts from the state after drafting.
            compactTicket.QaDraft("Чернетка першого повідомлення");
            await Task.Delay(60);
            var focused = Keyboard.FocusedElement;
            // 901 uses the same peer as 900 (col true) and 902 uses the other, which gives three
            // mixed cards.
            await post(item(901, true));
            await post(item(902, false));
            await WaitQa(() => visibleNotifications.Count == 3, 5000);
            checks["threeMixedCardsShowWithoutClosingPrevious"] = visibleNotifications.All(card => card.IsVisible) &&
                pendingNotifications.Count == 0 && notificationStack.Count == 3;
            checks["draftAndFocusSurviveNewMessages"] =
                compactTicket.HasDraft &&
                compactTicket.QaDraftText == "Чернетка першого повідомлення" &&
                ReferenceEquals(focused, Keyboard.FocusedElement);
            // Passes only if NotificationWorkIsSafe returns false while a card holds a draft.
            checks["everyCardDraftProtectsUpdate"] = !NotificationWorkIsSafe();
            // Close is called while a draft exists; the check expects the stack to stay open with
            // all three cards.
            notificationStack.Close();
            checks["closingHostRetainsDraftAndAllCards"] =
                !notificationStack.IsClosed &&
                visibleNotifications.Count == 3 &&
                compactTicket.HasDraft;

            // 900 and 901 were both built with col true, so they share a URL but differ in Id.
            var independent = visibleNotifications.First(card => card.Item.Id == "message:901");
            checks["samePeerMessagesKeepIndependentCards"] =
                compactTicket.Item.Url == independent.Item.Url &&
                compactTicket.Item.Id != independent.Item.Id;
            independent.QaClick("read");
            await WaitQa(() => visibleNotifications.Count == 2, 5000);
            checks["readClosesOnlyMatchingCard"] =
                visibleNotifications.Count == 2 &&
                compactTicket.IsVisible &&
                compactTicket.HasDraft &&
                visibleNotifications.Any(card => card.Item.Id == "message:900");
            // The accepted counter is saved first; re-posting 902 passes only if the counter does
            // not change and two cards remain.
            var acceptedKnown = QaNotificationsAccepted;
            await post(item(902, false));
            checks["stackRejectsDuplicate"] =
                QaNotificationsAccepted == acceptedKnown &&
                visibleNotifications.Count == 2;

            // Ids 903 to 913 are eleven posts, so 2 + 11 = 13 cards, which matches the wait. Even
            // ids use peer 42.
            for (var id = 903; id < 914; id++)
            {
                await post(item(id, id % 2 == 0));
            }
            await WaitQa(() => notificationStack.Count == 13 && pendingNotifications.Count == 0, 5000);
            // Layout is refreshed so that scrollable height and actual sizes reflect all 13 cards
            // before they are read.
            notificationStack.UpdateLayout();
            checks["overflowKeepsAllCardsMounted"] =
                notificationStack.Count == 13 &&
                visibleNotifications.Count == 13 &&
                pendingNotifications.Count == 0 &&
                notificationStack.QaScrollableHeight > 0;
            checks["stackFitsCurrentWorkArea"] =
                notificationStack.Top >= SystemParameters.WorkArea.Top &&
                notificationStack.Left >= SystemParameters.WorkArea.Left &&
                notificationStack.ActualHeight <= SystemParameters.WorkArea.Height &&
                notificationStack.Left + notificationStack.ActualWidth <= SystemParameters.WorkArea.Right;
            // Scrolls to 40% of the scrollable height. After 914 arrives, the offset must be
            // larger than the saved one.
            notificationStack.QaScrollTo(notificationStack.QaScrollableHeight * 0.4);
            var scrolledOffset = notificationStack.QaScrollOffset;
            await post(item(914, false));
            await WaitQa(() => visibleNotifications.Count == 14, 5000);
            checks["addingPreservesScrolledViewport"] = notificationStack.QaScrollOffset > scrolledOffset;

            // The last card's VisibleSeconds is saved, then the method waits 1100 ms; the check
            // passes only if that card is not exposed and its value has not changed.
            var fourthToLast = visibleNotifications.Last();
            var timerBeforeScroll = fourthToLast.VisibleSeconds;
            await Task.Delay(1100);
            checks["offscreenTimerWaitsForExposure"] = !fourthToLast.IsExposed && fourthToLast.VisibleSeconds == timerBeforeScroll;

            // Unix time in seconds plus 60, so the call payload expires one minute after it is
            // sent.
            var expires = (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds + 60L;
            await post(new { schema = 1, type = "sollenia.notification", documentId = doc, account = "7", id = "call:4123456789abcdef0123456789abcdef", kind = "call", title = "Вхідний дзвінок", body = "Олена", url = Policy.Origin + "/?p=messages&with=42", actions = new[] { "answer", "decline" }, callKind = "video", expiresAt = expires, realtime = true });
            // 14 message cards plus the call card gives the 15 checked next.
            await WaitQa(() => ticket.Item.Kind == "call" && ticket.IsExposed, 5000);
            checks["callPinnedAlongsideAllMessages"] =
                visibleNotifications.Count == 15 &&
                ticket.Item.Kind == "call" &&
                ticket.IsExposed &&
                compactTicket.HasDraft &&
                compactTicket.IsVisible;
            checks["compactCallCard"] =
                ticket.QaAvatarSize == 52d && ticket.ActualHeight < 225;
            notificationStack.UpdateLayout();
            // The bitmap size rounds the stack's actual size up to whole pixels at 96 DPI; Pbgra32
            // is the format RenderTargetBitmap accepts.
            var overflowBitmap = new RenderTargetBitmap(
                (int)Math.Ceiling(notificationStack.ActualWidth),
                (int)Math.Ceiling(notificationStack.ActualHeight),
                96,
                96,
                PixelFormats.Pbgra32);
            overflowBitmap.Render(notificationStack);
            var overflowEncoder = new PngBitmapEncoder();
            overflowEncoder.Frames.Add(BitmapFrame.Create(overflowBitmap));
            // File.Create replaces any earlier snapshot with the same name.
            using (var output = File.Create(Path.Combine(directory, "notification-stack-overflow.png")))
            {
                overflowEncoder.Save(output);
            }
            // Ends the call by the same id; the count should drop back to 14 with no calls left.
            await post(new { schema = 1, type = "sollenia.notification.callend", documentId = doc, account = "7", id = "call:4123456789abcdef0123456789abcdef" });
            checks["callEndKeepsAllMessageCards"] =
                visibleNotifications.Count == 14 && notificationStack.CallCount == 0 && compactTicket.HasDraft;

            // The item and the cards are saved before the session switch so they can still be
            // inspected after removal.
            NotificationItem compactItem = compactTicket.Item;
            var ownedNotifications = visibleNotifications.ToArray();
            // Account "8" differs from the "7" used by every card so far.
            await post(new { schema = 1, type = "sollenia.notification.session", documentId = doc, account = "8" });
            checks["accountSwitchClearsEveryStackCard"] = visibleNotifications.Count == 0 && ownedNotifications.All(card => !card.IsVisible);
            // A reply on the removed item must not return Ok.
            checks["removedStackCardCannotSend"] = !(await PerformNotificationAction(compactItem, "reply", "blocked")).Ok;

            // Back on account 7, two fresh cards without drafts are added. This time Close must
            // close the stack, hide both cards and leave notificationTimer null.
            await post(new { schema = 1, type = "sollenia.notification.session", documentId = doc, account = "7" });
            await post(item(915, true));
            await post(item(916, false));
            var liveOwnedCards = visibleNotifications.ToArray();
            notificationStack.Close();
            checks["closingHostClosesEveryCardWithoutOrphans"] =
                notificationStack.IsClosed &&
                visibleNotifications.Count == 0 &&
                liveOwnedCards.All(card => !card.IsVisible) &&
                notificationTimer == null;
            await notificationWebView.ExecuteScriptAsync("__qaActions=[]");
        }

        /// <summary>
        /// Counts opens and actions and remembers the last action name. Open returns false, Act
        /// returns a failure with an error text, and Actionable returns Ok.
        /// </summary>
        private sealed class ReplyQaHost { public int opened; public int actions; public string action; public Task<bool> Open() { opened++; return Task.FromResult(false); } public Task<NotificationActionResult> Act(string name, string text) { actions++; action = name; return Task.FromResult(new NotificationActionResult { Ok = false, Error = "Локальна відмова — чернетка зберігається" }); } public Task<NotificationActionResult> Actionable(string name, string text) { actions++; action = name; return Task.FromResult(new NotificationActionResult { Ok = true }); } }
        /// <summary>
        /// Counts calls and opens and keeps the last action name. Both Act and Open report success,
        /// and message holds a ReplyQaHost reference.
        /// </summary>
        private sealed class CallReplyQaHost { public ReplyQaHost message; public int calls; public int opens; public string actual; public Task<NotificationActionResult> Act(string name, string text) { calls++; actual = name; return Task.FromResult(new NotificationActionResult { Ok = true }); } public Task<bool> Open() { opens++; return Task.FromResult(true); } }
    }
}
