/*
 * Runs a QA pass over group desktop notifications: it foregrounds the window, installs a page hook
 * reporting group 93 as being read, posts synthetic notifications and records boolean outcomes in
 * checks. Each post that should add a card is followed by a wait on a card-count predicate, so the
 * next check sees settled state.
 */
using Microsoft.Web.WebView2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;

namespace Sollenia.SharedUi
{
internal sealed partial class BrowserWindow:Window{
async Task RunGroupNotificationQa(Dictionary<string,object> checks,string doc,Func<object,Task>post){
var core=view.CoreWebView2;RestoreWindow();Activate();view.Focus();await WaitQa(WindowInForeground,5000);
// The hook returns true only for account 7, this document, a group thread and a thread id equal to
// __qaVisibleGroup.
await core.ExecuteScriptAsync("window.__qaVisibleGroup='93';window.solleniaHostReadingConversation=r=>r.account==='7'&&r.documentId===solleniaHostInfo.documentId&&r.threadType==='group'&&r.threadId===__qaVisibleGroup;");
var outsideVisible=Desktop("desktopNotification",820);var sameVisible=Desktop("desktopNotification",821,"93");
await post(outsideVisible);await WaitQa(HasOneNotification,5000);var prior=ticket;var shown=QaNotificationsShown;
// A fixed delay is used because a suppressed notice gives no count change to wait for.
await post(sameVisible);await Task.Delay(100);
checks["visibleGroupSuppressedWhileOtherCardRemains"]=visibleNotifications.Count==1&&visibleNotifications[0]==prior&&QaNotificationsShown==shown;
var sameAfterClose=Desktop("desktopNotification",823,"94");await post(sameAfterClose);await WaitQa(HasTwoNotifications,5000);
var visible=visibleNotifications.First(IsGroupNotice).Item;
checks["groupMetadataIsReadOnlyAndBoundToNotice"]=visible.ConversationType=="group"&&visible.ConversationId=="94"
&&!visible.CanReply&&!visible.CanRead&&!visible.CanAnswer&&!visible.CanDecline
&&visible.Url==Policy.Origin+"/?p=notifications&open=823&sv_sig=v1.1.9999999999.aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
checks["differentGroupShowsWithoutClosingPrior"]=prior.IsVisible&&ticket.IsVisible&&pendingNotifications.Count==0;
var mismatch=Desktop("desktopNotification",824,"093");await post(mismatch);await WaitQa(HasThreeNotifications,5000);
checks["noncanonicalGroupMetadataCannotSuppress"]=ticket.Item.ConversationType==null;
// Cards are closed from an array copy, so closing cannot disturb the loop over
// visibleNotifications.
foreach(var notice in visibleNotifications.ToArray())notice.Close();await WaitQa(HasNoNotification,5000);
await core.ExecuteScriptAsync("delete window.solleniaHostReadingConversation;delete window.__qaVisibleGroup");
}
}
}
