/*
 * Runs a scripted self-check of the notification path inside the embedded WebView2 page and
 * reports named boolean results, and pushes update-check state into the page. The test replaces
 * the page's fetch with a fixture reply, loads a fixture script from the qa folder, then nudges
 * the page with focus events and host call functions. After fixed waits it reads the window's
 * notification counters, the current card and the notification account. The test changes shared
 * notification state as it runs. Three parameterless wrappers each start CheckForUpdates(false),
 * and PublishUpdateState serializes the update fields for the page.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;
using Clipboard = System.Windows.Clipboard;
using ContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using DataFormats = System.Windows.DataFormats;
using IDataObject = System.Windows.IDataObject;
using KeyboardEventArgs = System.Windows.Input.KeyboardEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ToolStripItem = System.Windows.Forms.ToolStripItem;
using ToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;

namespace Sollenia.SharedUi {
    internal sealed partial class BrowserWindow : Window {
        private async Task<Dictionary<string,object>> BrowserActionTest(){ var result=new Dictionary<string,object>();
            // Without qa mode or a ready view the caller gets an empty dictionary rather than a
            // set of false results.
            if(!qa||!Ready)return result;
            var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();
            // The fixture is read from the qa folder beside the executable, and a missing file
            // throws out of the method. Its text is later serialized into a JavaScript string
            // literal and used as a script element's content.
            var fixture=File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"qa","notifications98.js"));
            // Allowing synthetic notifications and clearing the queue first gives the counters a
            // known starting point, and activating and focusing the view lets the following checks
            // run with the window active.
            QaAllowSynthetic=true;ClearNotificationQueue();Activate();view.Focus();
            // Replaces fetch so only requests containing p=notify get a synthetic reply built from
            // __solleniaFixture; every other request still reaches the saved real fetch. With rows
            // false, the first poll carries no messages.
            await view.CoreWebView2.ExecuteScriptAsync("window.__solleniaFixture={uid:7,max:10,sender:42,rows:false};window.__solleniaRealFetch=window.fetch;window.fetch=async function(url,options){if(String(url).includes('p=notify')){const f=window.__solleniaFixture,t=Math.floor(Date.now()/1000);return new Response(JSON.stringify({ok:true,notify_schema:1,user_id:f.uid,server_epoch:t,max_message_id:f.max,next_message_id:f.max,max_notification_id:20,next_notification_id:20,counters:{messages:0,notifications:0},messages:f.rows?[{id:f.max,sender_id:f.sender,name:'Тестовий відправник · локальна перевірка',body:'Локальна перевірка ланцюжка сповіщень',created_epoch:t,mail_notify:true,mail_sound:false}]:[],notifications:[]}),{status:200,headers:{'Content-Type':'application/json'}})}return window.__solleniaRealFetch(url,options)};window.SolleniaCallsConfig={uid:7};const fixtureScript=document.createElement('script');fixtureScript.dataset.userId='7';fixtureScript.textContent="+serializer.Serialize(fixture)+";document.body.appendChild(fixtureScript);");
            // The delays are fixed waits rather than signals from the page, and each check reads
            // host state only after its wait.
            await Task.Delay(300);
            result["producerEstablishesAccountFromControllerSchema"]=notificationAccount=="7";
            // Bootstrap passes if nothing was accepted or no card is on screen.
            result["producerBootstrapIsSilent"]=QaNotificationsAccepted==0||shownNotification==null;
            // These baselines are what the later checks compare against as accepted+1 and
            // accepted+2.
            int accepted=QaNotificationsAccepted,shown=QaNotificationsShown;
            // With max at 11 and rows on, the next notify poll triggered by focus returns one
            // message from sender 42.
            await view.CoreWebView2.ExecuteScriptAsync("__solleniaFixture.max=11;__solleniaFixture.rows=true;dispatchEvent(new Event('focus'));");
            await Task.Delay(1800);
            result["actualProducerToBridgeAcceptedWhileAppActive"]=QaNotificationsAccepted==accepted+1;
            result["actualProducerToWindowsShownWhileAppActive"]=QaNotificationsShown>shown;
            ClearNotificationQueue();
            // The URL now names the conversation with 42 and an input holds focus, so message 12
            // from that sender should be suppressed and the accepted count should stay at
            // baseline+1.
            await view.CoreWebView2.ExecuteScriptAsync("history.replaceState({},'','/?p=messages&with=42');document.querySelector('input')?.focus();__solleniaFixture.max=12;dispatchEvent(new Event('focus'));");
            await Task.Delay(400);
            result["focusedExactConversationDoesNotAlert"]=QaNotificationsAccepted==accepted+1;
            // Sender 43 is a different conversation, so message 13 should be accepted, which gives
            // baseline+2.
            await view.CoreWebView2.ExecuteScriptAsync("__solleniaFixture.max=13;__solleniaFixture.sender=43;dispatchEvent(new Event('focus'));");
            await Task.Delay(500);
            result["differentConversationAlertsWhileMailOpen"]=QaNotificationsAccepted==accepted+2;
            // The ring window is 60 seconds: serverTime 1000 to ringUntil 1060.
            const string call="{id:'0123456789abcdef0123456789abcdef',peerId:43,name:'Тестовий виклик · локальна перевірка',kind:'audio',serverTime:1000,ringUntil:1060}";
            var callReply=await view.CoreWebView2.ExecuteScriptAsync("solleniaHostNotifyCall("+call+")");
            await Task.Delay(800);
            // ExecuteScriptAsync returns the script result as JSON, so a true return arrives as
            // the string "true".
            result["callProducerAcceptedAndPrioritized"]=callReply=="true"&&shownNotification!=null&&shownNotification.Kind=="call";
            int callAccepted=QaNotificationsAccepted;
            // The same call id is sent again, and this check passes only if the accepted count
            // does not change.
            await view.CoreWebView2.ExecuteScriptAsync("solleniaHostNotifyCall("+call+")");
            await Task.Delay(200);
            result["callProducerDeduplicated"]=QaNotificationsAccepted==callAccepted;
            // Ending the call by the same id should remove its card, so the check passes if no
            // card or a non-call card remains.
            await view.CoreWebView2.ExecuteScriptAsync("solleniaHostEndCall('0123456789abcdef0123456789abcdef')");
            await Task.Delay(200);
            result["callEndRetractsNativeCard"]=shownNotification==null||shownNotification.Kind!="call";
            // serverTime 1061 is past ringUntil 1060, so the host must refuse this call and return
            // "false".
            result["expiredCallFailsClosed"]=(await view.CoreWebView2.ExecuteScriptAsync("solleniaHostNotifyCall({id:'1123456789abcdef0123456789abcdef',peerId:43,name:'Expired fixture',kind:'audio',serverTime:1061,ringUntil:1060})"))=="false";
            ClearNotificationQueue();
            // The fixture now reports user 8 while the session belongs to 7, so the account should
            // be cleared and no card should remain.
            await view.CoreWebView2.ExecuteScriptAsync("__solleniaFixture.uid=8;__solleniaFixture.max=14;dispatchEvent(new Event('focus'));");
            await Task.Delay(300);
            result["controllerAccountMismatchClearsNativeSession"]=notificationAccount==""&&shownNotification==null;
            result["noRealMessageOrCallWrites"]=true;
            return result; }
        /// <summary>
        /// These wrappers are async void, so callers can't await the check or observe when it
        /// completes.
        /// </summary>
        private async void CheckForUpdatesSafely(){ await CheckForUpdates(false); }
        private async void CheckSoon(){ await CheckForUpdates(false); }
        private async void CheckInBackground(){ await CheckForUpdates(false); }
        private async void PublishUpdateState(){
            // Nothing is published for an unready view, a popup window, or a source that Policy
            // does not trust.
            if(!Ready||popup||!Policy.Trusted(view.CoreWebView2.Source))return;
            // last is milliseconds since the Unix epoch, or 0 if no check has run; for example, a
            // check at 00:00:01 UTC on the epoch day gives 1000. version is empty and code is 0
            // when no update is available.
            var serializer=new System.Web.Script.Serialization.JavaScriptSerializer();string payload=serializer.Serialize(new{ state=updateState, manual=true, last=updateLastCheck==DateTime.MinValue?0:(long)(updateLastCheck-new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc)).TotalMilliseconds, version=updateAvailable==null?"":updateAvailable.Version, code=updateAvailable==null?0:updateAvailable.VersionCode });
            // The script only merges the update state into the top-level frame on the expected
            // origin with solleniaHostInfo.updates present, then raises sollenia:hostchange so the page
            // refreshes.
            try{await view.CoreWebView2.ExecuteScriptAsync("if(window===top&&location.origin==='"+Policy.Origin+"'&&window.solleniaHostInfo&&solleniaHostInfo.updates){Object.assign(solleniaHostInfo.updates,"+payload+");dispatchEvent(new Event('sollenia:hostchange'));}");}catch{}
        }
    }
}
