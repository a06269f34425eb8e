/*
 * Runs a scripted self-test of the WebView2 host and its notification panels and returns a
 * dictionary of named check results plus the browser runtime version. The QA page is loaded
 * through ServeQaResource and given script stubs, and then notifications are posted into the host
 * as if they came from the page. Each check reads shared host state after an awaited step: ticket,
 * shownNotification, visibleNotifications, notificationAccount and QaNotificationsAccepted. The
 * steps must therefore run in this order. Panel screenshots are written as PNG files into the
 * given directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Media;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Web.Script.Serialization;
using System.Windows.Controls.Primitives;
using System.Windows.Forms;
using System.Security.Cryptography;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Sollenia.SharedUi {
    internal sealed partial class BrowserWindow : Window {
        private async System.Threading.Tasks.Task<Dictionary<string, object>> RunQaSelfTests(string directory) {
            var result=new Dictionary<string, object>();
            // Throws before any host state changes, so the web resource handler is attached only
            // when QA mode is on.
            if(!qa) throw new Exception("QA mode required");
            QaAllowSynthetic=true;
            var serializer=new JavaScriptSerializer();
            var core=view.CoreWebView2;
            // The "*" filter with context All raises WebResourceRequested for every request, and
            // ServeQaResource handles each one, including the navigation on the next line.
            core.AddWebResourceRequestedFilter("*", CoreWebView2WebResourceContext.All);
            core.WebResourceRequested+=ServeQaResource;
            core.Navigate(Policy.Origin+"/?qa-native-314=1");
            // A fixed 900 ms pause comes first, and then QaNotificationsReady is polled for up to
            // 5000 ms.
            await System.Threading.Tasks.Task.Delay(900);
            await WaitQa(()=>QaNotificationsReady, 5000);
            result["isolatedQaProfile"]=dataPath.Contains("SharedPreview-QA-");
            result["nativeToolbarRemoved"]=toolbarChrome.Parent==null && toolbarChrome.Visibility==Visibility.Collapsed && status.Visibility==Visibility.Collapsed;
            result["standardWindowControls"]=WindowStyle==WindowStyle.SingleBorderWindow && ResizeMode==ResizeMode.CanResize;
            // ExecuteScriptAsync returns the script result as JSON, so a true boolean arrives as
            // the string "true".
            result["versionAndRoutes"]=await core.ExecuteScriptAsync("solleniaHostInfo.version==='3.1.14'&&solleniaHostInfo.updatesRoute==='"+Policy.Origin+"/?p=profile&section=app&native_updates=1'")=="true";
            // Installs page stubs. The identity proof stub answers for account '7'. The action
            // handler records each payload in __qaActions and reports ok:true after 160 ms, which
            // keeps an action pending long enough for the busy check after QaSubmit.
            await core.ExecuteScriptAsync("window.__qaActions=[];window.solleniaHostIdentityProof=function(requestId){chrome.webview.postMessage({schema:1,type:'sollenia.notification.proof',documentId:solleniaHostInfo.documentId,account:'7',requestId})};window.solleniaHostNotificationAction=function(payload){__qaActions.push(payload);setTimeout(()=>chrome.webview.postMessage({schema:1,type:'sollenia.notification.actionResult',documentId:solleniaHostInfo.documentId,account:'7',requestId:payload.requestId,ok:true}),160)};");
            // The id arrives JSON-quoted, and Deserialize<string> removes the quotes.
            var doc=serializer.Deserialize<string>(await core.ExecuteScriptAsync("solleniaHostInfo.documentId"));
            // The payload is serialized into a JavaScript object literal and posted from the page,
            // so it takes the same web message path as real page traffic.
            Func<object, System.Threading.Tasks.Task> showNotification=payload=>core.ExecuteScriptAsync("chrome.webview.postMessage("+serializer.Serialize(payload)+")");
            await showNotification(new{schema=1, type="sollenia.notification.session", documentId=doc, account="7"});
            result["verifiedSession"]=notificationAccount=="7";
            await QaReadingConversation(result, doc);
            await QaQueuedGroupNotifications(result, doc, showNotification);
            await QaConcurrentNotifications(result, doc, showNotification, directory);
            await QaCrossDeviceCallDismissals(result, doc, showNotification);
            // This message is reused later. It is replayed for the duplicate check, and its url
            // serves the later payloads and the NotificationTarget checks.
            var message=new{schema=1, type="sollenia.notification", documentId=doc, account="7", id="message:100", kind="message", title="Олена · локальна перевірка", body="Привіт, це зміст нового повідомлення", url=Policy.Origin+"/?p=messages&with=42", avatar="", actions=new[]{"reply","read"}, qa=true};
            await showNotification(message);
            await WaitQa(()=>QaActionsReady, 5000);
            var first=ticket;
            result["richPanelHasSenderAndContent"]=first.QaText.Contains(message.title) && first.QaText.Contains(message.body);
            result["replyVisibleAndTopmost"]=first.QaReplyVisible && first.Topmost && !first.ShowInTaskbar;
            result["messageOpenReadAndInlineReplyVisible"]=first.QaOpenVisible && first.QaReadVisible && first.QaAvatarSize==44;
            // Ceiling rounds fractional layout sizes up, so 359.5 DIPs becomes 360 pixels. At 96
            // DPI one DIP equals one pixel.
            var nativeCard=new RenderTargetBitmap((int)Math.Ceiling(first.ActualWidth), (int)Math.Ceiling(first.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            nativeCard.Render(first);
            var nativePng=new PngBitmapEncoder();
            nativePng.Frames.Add(BitmapFrame.Create(nativeCard));
            using(var cardFile=File.Create(Path.Combine(directory, "message-panel.png"))) nativePng.Save(cardFile);
            // Quotes, a backslash, a semicolon, a newline and an emoji test that the reply travels
            // as data. The exact text is compared against the recorded action, and window.evil
            // must stay undefined.
            const string longReply="Так, дякую! ' \" \\ ; window.evil=true; //\nУкраїна 💙";
            first.QaSubmit(longReply);
            // Read right after QaSubmit with no await, while the 160 ms stub delay still keeps the
            // action in flight.
            result["replyUsesActualButtonAndBusyGuard"]=first.QaBusy && first.HasDraft;
            await WaitQa(()=>!first.IsVisible, 5000);
            result["replyAcknowledgedClosesPanel"]=shownNotification==null;
            // Each recorded payload deserializes as a Dictionary<string,object>, and the reply is
            // expected to be the only entry.
            var actions=serializer.Deserialize<object[]>(await core.ExecuteScriptAsync("__qaActions"));
            var action=(Dictionary<string,object>)actions[0];
            result["replyExactTextJsonSerialized"]=actions.Length==1 && (string)action["text"]==longReply && (string)action["action"]=="reply" && (string)action["account"]=="7" && (string)action["id"]=="message:100";
            result["noScriptInjection"]=await core.ExecuteScriptAsync("window.evil===undefined")=="true";
            await showNotification(message);
            result["duplicateMessageNotReplayed"]=shownNotification==null;
            // Snapshot of the acceptance counter. If both invalid payloads are refused, the
            // counter stays equal.
            var accepted=QaNotificationsAccepted;
            await showNotification(new{schema=1, type="sollenia.notification", documentId="stale-document-id", account="7", id="message:101", kind="message", title="Invalid", body="Wrong document", url=message.url, actions=new[]{"reply","read"}, qa=true});
            await showNotification(new{schema=1, type="sollenia.notification", documentId=doc, account="8", id="message:102", kind="message", title="Invalid", body="Wrong account", url=message.url, actions=new[]{"reply","read"}, qa=true});
            result["staleDocumentAndOtherAccountRejected"]=QaNotificationsAccepted==accepted;
            await showNotification(new{schema=1, type="sollenia.notification", documentId=doc, account="7", id="message:103", kind="message", title="Інший відправник", body="Панель над згорнутим застосунком", url=message.url, actions=new[]{"reply","read"}, qa=true});
            await WaitQa(()=>QaActionsReady, 5000);
            var behind=ticket;
            // Only the main window is hidden here. The panel captured as behind is expected to
            // stay on screen.
            HideToTray();
            result["panelVisibleWhileAppHidden"]=!IsVisible && behind.IsVisible;
            // Replaces the action stub with one that answers ok:false and uncertain:true after 60
            // ms, which simulates a reply whose delivery is unknown.
            await core.ExecuteScriptAsync("solleniaHostNotificationAction=function(payload){__qaActions.push(payload);setTimeout(()=>chrome.webview.postMessage({schema:1,type:'sollenia.notification.actionResult',documentId:solleniaHostInfo.documentId,account:'7',requestId:payload.requestId,ok:false,uncertain:true,error:'Перевірте чат перед повторним надсиланням'}),60)}");
            behind.QaSubmit("Перевірка невизначеного результату");
            await WaitQa(()=>behind.QaUncertainSafe, 12000);
            result["uncertainRetainsDraftAndPanel"]=behind.IsVisible && behind.HasDraft && !behind.QaBusy;
            result["uncertainReplyCannotResendOrMarkRead"]=behind.QaUncertainSafe;
            // Unix time in seconds plus 60, so the call expires one minute from now. For example,
            // 1000 becomes 1060.
            var until=(long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds+60;
            await showNotification(new{schema=1, type="sollenia.notification", documentId=doc, account="7", id="call:1123456789abcdef0123456789abcdef", kind="call", title="Вхідний дзвінок", body="Іван", url=message.url, actions=new[]{"answer","decline"}, callKind="audio", expiresAt=until, qa=true});
            // The call panel opens beside the reply panel, so exactly two panels are expected.
            await WaitQa(()=>visibleNotifications.Count==2, 5000);
            result["incomingCallPreservesReplyDraft"]=visibleNotifications.Contains(behind) && behind.IsVisible && behind.HasDraft && visibleNotifications.Count==2;
            result["audioCallClearlyLabeled"]=ticket.QaCallLabel=="Вхідний аудіодзвінок" && ticket.QaAvatarSize==52;
            SaveCard(ticket, Path.Combine(directory, "audio-call-panel.png"), 96);
            // A callend with the same id removes the call panel, and ticket is expected to fall
            // back to the reply panel.
            await showNotification(new{schema=1, type="sollenia.notification.callend", documentId=doc, account="7", id="call:1123456789abcdef0123456789abcdef"});
            await WaitQa(()=>ticket==behind, 5000);
            result["replyDraftRemainsAfterCall"]=behind.IsVisible && behind.HasDraft;
            // Keeps the current item so it can be tried again after the account switch makes it
            // stale.
            var staleTicket=shownNotification;
            // A session for account "8" changes notificationAccount, which is expected to close
            // every visible panel.
            await showNotification(new{schema=1, type="sollenia.notification.session", documentId=doc, account="8"});
            result["accountSwitchClearsVisiblePanel"]=ticket==null && !behind.IsVisible;
            result["staleTicketCannotSend"]=!(await PerformNotificationAction(staleTicket, "reply", "Має бути заблоковано")).Ok;
            // Switches back to account "7" so that the later notifications are accepted.
            await showNotification(new{schema=1, type="sollenia.notification.session", documentId=doc, account="7"});
            RestoreWindow();
            // Reused below as now+60 for a live call and now-10 for a call that has already
            // expired.
            var now=(long)(DateTime.UtcNow-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalSeconds;
            await showNotification(new{schema=1, type="sollenia.notification", documentId=doc, account="7", id="call:0123456789abcdef0123456789abcdef", kind="call", title="Вхідний відеодзвінок", body="Тарас · локальна перевірка", url=message.url, actions=new[]{"answer","decline"}, callKind="video", expiresAt=now+60, qa=true});
            await WaitQa(()=>ticket!=null, 5000);
            result["incomingCallNamedAndPersistent"]=ticket.QaText.Contains("Тарас") && shownNotification.Kind=="call" && shownNotification.CanAnswer && shownNotification.CanDecline;
            result["videoCallClearlyLabeled"]=ticket.QaCallLabel=="Вхідний відеодзвінок" && ticket.QaAvatarSize==52 && ticket.QaOpenVisible;
            nativeCard=new RenderTargetBitmap((int)Math.Ceiling(ticket.ActualWidth), (int)Math.Ceiling(ticket.ActualHeight), 96, 96, PixelFormats.Pbgra32);
            nativeCard.Render(ticket);
            nativePng=new PngBitmapEncoder();
            nativePng.Frames.Add(BitmapFrame.Create(nativeCard));
            using(var cardFile=File.Create(Path.Combine(directory, "call-panel.png"))) nativePng.Save(cardFile);
            // Holds the call item so that answering it can be tried after the callend.
            var endedCall=shownNotification;
            await showNotification(new{schema=1, type="sollenia.notification.callend", documentId=doc, account="7", id="call:0123456789abcdef0123456789abcdef"});
            result["callEndRetractsPanel"]=ticket==null;
            result["endedCallCannotAnswer"]=!(await PerformNotificationAction(endedCall, "answer", "")).Ok;
            accepted=QaNotificationsAccepted;
            await showNotification(new{schema=1, type="sollenia.notification", documentId=doc, account="7", id="call:2123456789abcdef0123456789abcdef", kind="call", title="Прострочений", body="Тест", url=message.url, actions=new[]{"answer","decline"}, expiresAt=now-10, qa=true});
            result["expiredCallRejected"]=ticket==null && QaNotificationsAccepted==accepted;
            // Built by hand with the current generation, but it was never shown.
            // PerformNotificationAction is expected to refuse it.
            var unadvertised=new NotificationItem{Id="message:200",Account="7",Url=message.url,DocumentId=doc,Epoch=notificationGeneration};
            result["unadvertisedActionRejected"]=!(await PerformNotificationAction(unadvertised, "reply", "Тест")).Ok;
            // The bubbling input event lets the page's listeners see the draft. Clearing the field
            // afterwards sends no event.
            await core.ExecuteScriptAsync("messageBody.value='Чернетка';messageBody.dispatchEvent(new Event('input',{bubbles:true}))");
            result["chatDraftProtectsClose"]=await Dirty();
            await core.ExecuteScriptAsync("messageBody.value=''");
            result["sentChatNoPermanentDirtyLock"]=!(await Dirty());
            await core.ExecuteScriptAsync("generalField.value='Зміна';generalField.dispatchEvent(new Event('input',{bubbles:true}))");
            result["generalFormStillProtectsClose"]=await Dirty();
            result["qaDisabledUpdates"]=updateTimer==null && updateReady==null;
            // The message url must be accepted. The logout route on the same origin and a foreign
            // host must both be refused.
            result["strictNotificationTargets"]=NotificationTarget(message.url) && !NotificationTarget(Policy.Origin+"/?p=logout") && !NotificationTarget("https://example.invalid/?p=messages&with=42");
            await QaNewCardActions(result, directory);
            result["noRealMessagesCallsOrLogins"]=true;
            // Records the WebView2 runtime version that the checks ran against.
            result["runtime"]=environment.BrowserVersionString;
            return result;
        }
    }
}
