/*
 * Runs the host side of a script bridge between this WebView2 window and the trusted site. It
 * calls page-defined functions to poll, invalidate and publish notification state, and it turns
 * checked JSON web messages into UI actions, awaited results, session changes and queued
 * notifications. Each message must come from the current view and a trusted source, carry schema 1
 * and match the page's own document id and the current documentEpoch; bridgeGate lets only one
 * message run its awaited checks at a time. A notification session lasts while session messages
 * keep arriving within 20 seconds, and CloseApp asks every browser window before closing any.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shell;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Forms = System.Windows.Forms;
using Drawing = System.Drawing;

namespace Sollenia.SharedUi {
internal sealed partial class BrowserWindow : Window {
async void PollNotifications(){
// A session idle for more than 20 seconds is dropped: the generation bump and queue clear discard
// its pending notifications. For example, a last session message 25 seconds ago resets the
// account.
if(notificationAccount!=""&&(DateTime.UtcNow-lastSessionUtc).TotalSeconds>20){notificationGeneration++;notificationAccount="";ClearNotificationQueue();}
await PollSite();
}

async Task PollSite(){
// pollRunning stops overlapping polls, because the script call below awaits and the timer can fire
// again meanwhile.
if(popup||qa||pollRunning||!Ready||!Policy.Trusted(view.CoreWebView2.Source)||!NetworkInterface.GetIsNetworkAvailable())return;
var core=view.CoreWebView2;var epoch=documentEpoch;pollRunning=true;
try{
// The script repeats the top-frame and origin checks inside the page, since the document may have
// changed after the Trusted check. Script failures are ignored.
try{await core.ExecuteScriptAsync("if(window===top&&location.origin==='"+Policy.Origin+"'&&typeof window.solleniaHostPoll==='function')window.solleniaHostPoll();");}catch{}
}finally{if(epoch==documentEpoch)pollRunning=false;else pollRunning=false;}
}

async void InvalidateSite(){
try{await view.CoreWebView2.ExecuteScriptAsync("if(typeof solleniaHostInvalidate==='function')solleniaHostInvalidate();");}catch{}
}

async void SetHostNotificationState(){
if(!Ready||!Policy.Trusted(view.CoreWebView2.Source))return;
try{
await view.CoreWebView2.ExecuteScriptAsync(
"if(window===top&&location.origin==='"+Policy.Origin+"'){window.solleniaHostNotificationState=Object.freeze({enabled:"+(NotificationsEnabled?"true":"false")+"});dispatchEvent(new Event('sollenia:hostchange'));}");
}catch{}
}

async void CheckForUpdatesAfterNavigation(){await CheckForUpdates(false);}

async void OnWebMessage(object sender,CoreWebView2WebMessageReceivedEventArgs e){
CoreWebView2 core=sender as CoreWebView2;
// Messages are dropped from popups, from any other WebView instance, and when either the sender or
// the current page is untrusted.
if(popup||!Ready||core==null||!object.ReferenceEquals(view.CoreWebView2,core)||!Policy.Trusted(e.Source)||!Policy.Trusted(core.Source))return;
var raw=e.WebMessageAsJson;
if(raw==null||raw.Length>10000)return;
// The epoch is captured before any await so that a navigation during the waits can be detected.
// gated records whether the finally block must release the gate.
var epoch=documentEpoch;var gated=false;
try{
var bridge=new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(raw);
if(bridge==null||!bridge.ContainsKey("schema")||Convert.ToString(bridge["schema"])!="1")return;
var messageDocumentId=Value(bridge,"documentId");
if(messageDocumentId.Length<12||messageDocumentId.Length>100)return;
await bridgeGate.WaitAsync();
gated=true;
// Checked again after the wait, because the window may have been disposed or navigated while
// queued.
if(disposed||epoch!=documentEpoch||!Ready||!object.ReferenceEquals(view.CoreWebView2,core)||!Policy.Trusted(core.Source))return;
var serializer=new JavaScriptSerializer();
// The page reports its own documentId as a JSON string, or '' when absent. A message only proceeds
// if it names that same document.
var expectedDocumentJson=await core.ExecuteScriptAsync("window.solleniaHostInfo&&window.solleniaHostInfo.documentId||''");
var expectedDocument=serializer.Deserialize<string>(expectedDocumentJson);
if(disposed||epoch!=documentEpoch||expectedDocument!=messageDocumentId||!Ready||!object.ReferenceEquals(view.CoreWebView2,core)||!Policy.Trusted(core.Source))return;
var account=Value(bridge,"account");
long accountNumber;
// account must be empty or a positive long, so "0", "-5" or "abc" end processing.
if(account!=""&&(!long.TryParse(account,out accountNumber)||accountNumber<=0))return;
var type=Value(bridge,"type");
if(type=="sollenia.host.settings"||type=="sollenia.host.update"){
if(account!=notificationAccount)return;
// Only the current notification account may open these views. The work is posted to the UI thread.
Action settingsAction=async delegate(){RestoreWindow();if(type=="sollenia.host.settings")ShowSettings();else await ShowUpdateCenter();};
Dispatcher.BeginInvoke(settingsAction);return;
}
if(type=="sollenia.notification.actionResult"){
var requestId=Value(bridge,"requestId");
TaskCompletionSource<NotificationActionResult> result;
// A pending action is resolved only for the active, non-empty session account. The error text is
// cut by Clean to at most 240 characters.
if(account==notificationAccount&&account!=""&&notificationActions.TryGetValue(requestId,out result)){
var ok=bridge.ContainsKey("ok")&&bridge["ok"] is bool&&(bool)bridge["ok"];var uncertain=bridge.ContainsKey("uncertain")&&bridge["uncertain"] is bool&&(bool)bridge["uncertain"];
result.TrySetResult(new NotificationActionResult{Ok=ok,Uncertain=uncertain,Error=Clean(Value(bridge,"error"),240)});
}
return;
}
if(type=="sollenia.notification.proof"){
var requestId=Value(bridge,"requestId");
TaskCompletionSource<string> proof;
if(identityProofs.TryGetValue(requestId,out proof))proof.TrySetResult(account);
return;
}
if(type=="sollenia.notification.session"){
// A new account clears queued notifications and bumps the generation. Every session message
// refreshes lastSessionUtc, which keeps the 20-second window alive.
if(notificationAccount!=account){
notificationGeneration++;ClearNotificationQueue();notificationAccount=account;
if(account!=""&&!qa)Dispatcher.BeginInvoke(new Action(delegate(){ShowMessagesPanel();}));
}
lastSessionUtc=DateTime.UtcNow;
return;
}
if(type=="sollenia.notification.callend"){
var id=Value(bridge,"id");
if(account!=""&&account==notificationAccount&&Regex.IsMatch(id,"^call:[a-f0-9]{32}$"))CancelCallNotification(id);
return;
}
// Plain notifications need notifications enabled, a non-empty account equal to the session
// account, and a session message within 20 seconds.
if(type!="sollenia.notification"||!NotificationsEnabled||account==""||account!=notificationAccount||(DateTime.UtcNow-lastSessionUtc).TotalSeconds>20)return;
var notificationId=Value(bridge,"id");
var url=Value(bridge,"url");
if(notificationId.Length<3||notificationId.Length>128||!notificationId.Contains(":")||!NotificationTarget(url))return;
var kind=Value(bridge,"kind");
var expiresAt=DateTime.MaxValue;
if(kind=="call"){
object rawExpiry;
long expiresAtSeconds;
if(!Regex.IsMatch(notificationId,"^call:[a-f0-9]{32}$")||!bridge.TryGetValue("expiresAt",out rawExpiry)||
!long.TryParse(Convert.ToString(rawExpiry),out expiresAtSeconds)){
return;
}
// expiresAt is in Unix seconds. Values too large for DateTime throw, and the message is dropped.
try{expiresAt=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(expiresAtSeconds);}catch{return;}
// A call must expire within the next 120 seconds. For example, now+90 is accepted, while now+300
// or a past time is rejected.
if(expiresAt<=DateTime.UtcNow||expiresAt>DateTime.UtcNow.AddSeconds(120))return;
var callQuery=HttpUtility.ParseQueryString(new Uri(url).Query);
long callConversationId;
if(callQuery["p"]!="messages"||!long.TryParse(callQuery["with"],out callConversationId)||callConversationId<=0)return;
}else{
// Other kinds are "", "message" or "notification". A message id must be "message:" plus a number
// with no leading zero, and the "call:" prefix is reserved for calls.
if((kind!=""&&kind!="message"&&kind!="notification")||notificationId.StartsWith("call:",StringComparison.Ordinal)||
(kind=="message"&&!Regex.IsMatch(notificationId,"^message:[1-9][0-9]*$"))||
(kind=="notification"&&!notificationId.StartsWith("notification:",StringComparison.Ordinal)))return;
}
if(kind=="call"&&incomingCallDismissals.Contains(account,notificationId))return;
// Duplicates are tracked per account and id. Only the 500 newest keys are kept, and the oldest is
// evicted first.
var key=account+"|"+notificationId;
if(seenNotifications.Contains(key))return;
seenNotifications.Add(key);seenOrder.Enqueue(key);
while(seenOrder.Count>500)seenNotifications.Remove(seenOrder.Dequeue());
// Silent is true unless the message sends an explicit false boolean. Epoch stamps the current
// generation so a later reset can identify older items.
var item=new NotificationItem{Account=account,Id=notificationId,Kind=kind,ExpiresUtc=expiresAt,Title=Clean(Value(bridge,"title"),100),Body=Clean(Value(bridge,"body"),500),Url=url,Avatar=Policy.Trusted(Value(bridge,"avatar"))?Value(bridge,"avatar"):"",DocumentId=messageDocumentId,CallKind=Value(bridge,"callKind"),CanReply=HasAction(bridge,"reply"),CanRead=HasAction(bridge,"read"),CanAnswer=HasAction(bridge,"answer"),CanDecline=HasAction(bridge,"decline"),Silent=!bridge.ContainsKey("silent")||!(bridge["silent"] is bool)||(bool)bridge["silent"],Epoch=notificationGeneration};
var conversationId=Value(bridge,"conversationId");
var groupQuery=HttpUtility.ParseQueryString(new Uri(url).Query);
long groupConversation;
// 9007199254740991 is the largest integer a JavaScript number holds exactly. The ToString
// round-trip rejects forms such as "007" or "+7".
if(kind=="notification"&&notificationId==("notification:"+groupQuery["open"])&&
groupQuery["p"]=="notifications"&&!item.CanReply&&!item.CanRead&&!item.CanAnswer&&!item.CanDecline&&
Value(bridge,"conversationType")=="group"&&long.TryParse(conversationId,out groupConversation)&&
groupConversation>0&&groupConversation<=9007199254740991L&&conversationId==groupConversation.ToString()){
item.ConversationType="group";item.ConversationId=conversationId;
}
pendingNotifications.Enqueue(item);QaNotificationsAccepted++;ShowNextNotification();
}catch{}finally{if(gated)bridgeGate.Release();}
}

public async Task CloseApp(){
// Blocks a second exit while one is still awaiting confirmations.
if(exitInProgress)return;exitInProgress=true;
try{
var windows=Application.Current.Windows.OfType<BrowserWindow>().ToArray();
foreach(var app in windows){
app.RestoreWindow();
// If any window declines to leave, the whole exit is cancelled.
if(!await app.MayLeave(false,null,null))return;
}
var applied=await ApplyUpdateOnExit();
// When a restart for an update is pending and the update did not apply, the app stays open.
if(updateRestart&&!applied)return;
// Every window is marked confirmed before any is closed.
foreach(var app in windows)app.closingConfirmed=true;
foreach(var app in windows)app.Close();
}finally{exitInProgress=false;}
}
}
}
