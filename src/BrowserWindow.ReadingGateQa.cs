/*
 * A QA routine for the reading-conversation gate that records pass/fail flags into checks. It
 * installs a page helper that matches only account 7, the current document and direct thread 42,
 * then varies one field or window state at a time and expects only the exact, focused case to
 * suppress. The later steps change documentEpoch during a read, remove the helper, and feed stuck,
 * slow or faulted reads through BoundedConversationRead to confirm that each of these still
 * notifies. documentEpoch is changed and then restored, so the checks must run in this order.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Diagnostics;

using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ListBox = System.Windows.Controls.ListBox;
using TextBlock = System.Windows.Controls.TextBlock;
using System.Net.NetworkInformation;
using WinForms = System.Windows.Forms;

namespace Sollenia.SharedUi
{
    sealed partial class BrowserWindow:Window{
        async Task ExactReadingConversationGateAsync(Dictionary<string,object> checks,string doc){
            var core=view.CoreWebView2;
            RestoreWindow();
            Activate();
            view.Focus();
            // The first check expects suppression, so the window must be shown, active and focused
            // before any read.
            await WaitQa(()=>IsVisible&&IsActive&&WindowState!=WindowState.Minimized&&view.IsFocused&&IsKeyboardFocusWithin,5000);
            // Each later negative check breaks exactly one of these conditions.
            await core.ExecuteScriptAsync(@"window.solleniaHostReadingConversation=r=>r.account==='7'&&r.documentId===solleniaHostInfo.documentId&&r.threadType==='direct'&&r.threadId==='42';");
            // The peer travels only in the with= query of Url, so the peer passed here decides
            // whether thread 42 matches.
            var notification=new Func<string,string,string,NotificationItem>((account,document,peer)=>new NotificationItem{Account=account,DocumentId=document,Kind="message",Id="message:3",Url=Policy.Origin+"/?p=messages&with="+peer,Epoch=notificationGeneration,Title="Exact test",Body="Historic gate"});
            checks["exactFocusedConversationCanSuppress"]=await ReadingConversation(notification("7",doc,"42"));
            checks["differentPeerStillNotifies"]=!await ReadingConversation(notification("7",doc,"43"));
            checks["differentAccountCannotSuppress"]=!await ReadingConversation(notification("8",doc,"42"));
            checks["staleDocumentCannotSuppress"]=!await ReadingConversation(notification("7","stale-document-id","42"));
            // Same thread id 42, but a group= URL, which must not count as the direct
            // conversation.
            var group=notification("7",doc,"42"); group.Url=Policy.Origin+"/?p=messages&group=42";
            checks["groupCannotBeConfusedWithDirectPeer"]=!await ReadingConversation(group);
            var call=notification("7",doc,"42"); call.Kind="call"; call.Id="call:aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
            checks["incomingCallNeverSuppressedByReadingChat"]=!await ReadingConversation(call);
            HideToTray();
            checks["hiddenAppStillNotifiesCurrentPeer"]=!await ReadingConversation(notification("7",doc,"42"));
            RestoreWindow(); Activate(); view.Focus();
            await WaitQa(()=>IsVisible&&IsActive&&WindowState!=WindowState.Minimized,5000);
            WindowState=WindowState.Minimized;
            checks["minimizedAppStillNotifiesCurrentPeer"]=!await ReadingConversation(notification("7",doc,"42"));
            RestoreWindow(); Activate(); view.Focus();
            await WaitQa(()=>IsVisible&&WindowState!=WindowState.Minimized&&IsActive,5000);
            // The read is started before documentEpoch is bumped and awaited after, so it sees the
            // epoch change while in flight. The old value is restored so later checks run against
            // the original epoch.
            int epoch=documentEpoch;
            var inFlightRead=ReadingConversation(notification("7",doc,"42"));
            documentEpoch++;
            checks["documentChangingDuringAsyncReadStillNotifies"]=!await inFlightRead;
            documentEpoch=epoch;
            await core.ExecuteScriptAsync("delete window.solleniaHostReadingConversation");
            checks["olderWebsiteWithoutHelperStillNotifies"]=!await ReadingConversation(notification("7",doc,"42"));
            // This task never completes, so the check passes only if the bounded read gives up
            // with "false" in under 2000 ms.
            var unavailable=new TaskCompletionSource<string>();
            var watch=Stopwatch.StartNew();
            var timeoutResult=await BoundedConversationRead(unavailable.Task);
            watch.Stop();
            checks["stuckVisibilityCheckIsBounded"]=(timeoutResult=="false")&&(watch.ElapsedMilliseconds<2000);
            // This helper busy-waits about 1500 ms before returning true, which tests a late
            // positive answer.
            await core.ExecuteScriptAsync("window.solleniaHostReadingConversation=r=>{const end=Date.now()+1500;while(Date.now()<end);return true;}");
            checks["lateVisibilityResultCannotSuppress"]=!await ReadingConversation(notification("7",doc,"42"));
            // A task that has already faulted simulates a renderer failure, which must still yield
            // "false".
            var failed=new TaskCompletionSource<string>(); failed.SetException(new InvalidOperationException("Isolated unavailable renderer"));
            checks["visibilityFailureStillNotifies"]=(await BoundedConversationRead(failed.Task)=="false");
        }
    }
}
