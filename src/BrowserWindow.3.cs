using System;
using System.Diagnostics;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using Forms=System.Windows.Forms;
using WinInterop=System.Windows.Interop;
using Drawing=System.Drawing;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow:Window
{
    private bool CurrentNotification(NotificationItem item)
    {
        // A notification is current only while every rule here holds. It belongs to the current
        // generation and has not expired. A call is at most 120 s old and any other kind at most
        // 600 s. A call must also not have been dismissed already. Non-test items must belong to
        // the signed-in account, and a session must have been seen within the last 20 s.
        return !disposed&&Ready&&(!string.Equals(item.Kind,"call",StringComparison.Ordinal)||!incomingCallDismissals.Contains(item.Account,item.Id))&&
               item.Epoch==notificationGeneration&&DateTime.UtcNow.CompareTo(item.ExpiresUtc)<0&&
               (DateTime.UtcNow-item.CreatedUtc).TotalSeconds<=(string.Equals(item.Kind,"call",StringComparison.Ordinal)?120:600)&&
               (item.Test||(item.Account==notificationAccount&&(DateTime.UtcNow-lastSessionUtc).TotalSeconds<=20));
    }
    private static async Task<string> BoundedConversationRead(Task<string> request)
    {
        // The 3 s limit only stops the wait here. The script itself keeps running, and its late
        // result is ignored.
        Task completed=await Task.WhenAny(request,Task.Delay(3000));
        // Callers must treat "timeout" as a non-answer. None of the comparisons or the JSON
        // parsing below accept it as success.
        if(!ReferenceEquals(completed,request)){return "timeout";}
        return await request;
    }
    private async Task<bool> ReadingConversation(NotificationItem item)
    {
        if(!Ready){return false;}
        // The script result is JSON-encoded, so a JavaScript "true" string arrives as "\"true\""
        // with the quotes. A timed-out read returns "timeout", which never matches, so the page is
        // treated as not ready.
        bool pageReady=string.Equals(await BoundedConversationRead(view.ExecuteScriptAsync(
            "String(document.visibilityState==='visible'&&document.hasFocus()&&document.querySelectorAll('.msg').length>0)")),"\"true\"",StringComparison.Ordinal);
        if(!pageReady){return false;}
        try
        {
            string probeScript="(async()=>{try{const res=await fetch('/?p=api&act=conv&with="+Uri.EscapeDataString(item.PeerId)+
                               "',{cache:'no-store',credentials:'same-origin'});"+
                               "const data=await res.json();"+
                               "return JSON.stringify({seen:Number((((data.messages||[]).find(m=>Number(m.id)===Number("+JsonValue(item.ResultId)+")))||{}).seen_at||0)});}"+
                               "catch(_){return JSON.stringify({seen:-1});}})()";
            string probe=await BoundedConversationRead(view.ExecuteScriptAsync(probeScript));
            // ExecuteScriptAsync returns JSON, so the result may arrive as a quoted string, hence
            // the optional leading quote. The catch branch in the script yields -1, which fails
            // \d+, and a timeout yields "timeout". Only a seen_at of exactly 0 counts as still
            // unread.
            Match seen=Regex.Match(probe,@"^""?\{""seen"":(?<seen>\d+)");
            return seen.Success&&seen.Groups["seen"].Value=="0";
        }
        catch(Exception)
        {
            return false;
        }
    }
    private void ShowNextNotification()
    {
        // This guard blocks re-entry. PrepareNotification is async void and can call back into
        // this method while the loop below is still dequeuing.
        if(showNextRunning||disposed||!NotificationsEnabled||!Ready){return;}
        showNextRunning=true;
        try
        {
            // PrepareNotification returns to this loop at its first await. Items are therefore
            // started in queue order but may finish out of order.
            while(pendingNotifications.Count>0){PrepareNotification(pendingNotifications.Dequeue());}
        }finally{showNextRunning=false;}
    }
    private async void PrepareNotification(NotificationItem item)
    {
        if(!CurrentNotification(item))
        {
            // The ack marks how far the item was handled: AcknowledgedThrough when it is set,
            // otherwise ResultId when positive, otherwise DocumentId.
            object through=item.AcknowledgedThrough==0?(item.ResultId>0?item.ResultId:item.DocumentId):item.AcknowledgedThrough;
            if(Ready){await view.ExecuteScriptAsync("window.SolleniaDesktopAck&&window.SolleniaDesktopAck("+JsonValue(item.Kind)+","+JsonValue(item.DocumentId)+","+JsonValue(through)+")");}
            // A stale item is acknowledged and dropped, then the queue is drained again so the
            // next pending item gets its turn.
            ShowNextNotification();
            return;
        }
        if(disposed){return;}
        DisplayNotification(item);
    }
    private void DisplayNotification(NotificationItem item)
    {
        if(qa&&!QaAllowSynthetic){return;}
        if(notificationStack==null||notificationStack.IsClosed){notificationStack=new DesktopNotificationStack();}
        DesktopNotificationCard card=new DesktopNotificationCard(item,item.Test||NotificationPreviews);
        visibleNotifications.Add(card);
        card.OpenRequested=delegate{return ActivateNotification(card.Item);};
        card.ActionRequested=delegate(string action,string text){return PerformNotificationAction(card.Item,action,text);};
        card.Loaded+=delegate{QaNotificationsShown++;};
        // Closing by the user or by code both reach FinishNotification. Removal from the list and
        // the IsClosed check make a second call harmless.
        card.Closed+=delegate{FinishNotification(card,item);};
        card.Show(notificationStack);
        StartNotificationTimer();
    }
    private void StartNotificationTimer()
    {
        if(notificationTimer!=null){return;}
        notificationTimer=new DispatcherTimer{Interval=TimeSpan.FromSeconds(1)};
        notificationTimer.Tick+=delegate{
            // The tick works on a snapshot because FinishNotification removes cards from
            // visibleNotifications during the loop.
            DesktopNotificationCard[] cards=visibleNotifications.ToArray();
            for(int i=0;i<cards.Length;i++)
            {
                DesktopNotificationCard card=cards[i];
                NotificationItem item=card.Item;
                bool isCall=string.Equals(item.Kind,"call",StringComparison.Ordinal);
                bool expired=DateTime.UtcNow.CompareTo(item.ExpiresUtc)>=0;
                // The timer ticks once per second, so VisibleSeconds counts seconds the card was
                // actually exposed, not seconds since it was created.
                if(card.IsExposed){card.VisibleSeconds++;}
                // Calls close only on expiry. Other cards close after 45 exposed seconds, but
                // never while they hold a draft, the mouse is over them or they have keyboard
                // focus.
                if(expired||(!isCall&&card.VisibleSeconds>=45&&!card.HasDraft&&!card.IsMouseOver&&!card.IsKeyboardFocusWithin))
                {
                    FinishNotification(card,item);
                }
            }
        };
        notificationTimer.Start();
    }
    private async Task<NotificationActionResult> PerformNotificationAction(NotificationItem item,string action,string text)
    {
        if(!CurrentNotification(item)||!Ready){return new NotificationActionResult(false,false,"Ця розмова більше не доступна",true);}
        string script="(async()=>{try{const fd=new FormData();fd.append('chat_action','desktop_notify');fd.append('action',"+JsonValue(action)+
                      ");fd.append('kind',"+JsonValue(item.Kind)+");fd.append('peer',"+JsonValue(action=="snooze"?"":item.CallerId)+
                      ");fd.append('thread_id',"+JsonValue(item.ResultId>0?item.ResultId:item.DocumentId)+");fd.append('call_id',"+JsonValue(item.CallId)+
                      ");fd.append('epoch',"+JsonValue(item.Epoch)+");fd.append('text',"+JsonValue(text)+
                      ");fd.append('csrf',(document.cookie.match(/(?:^|; )PHPSESSID=([^;]+)/)||[])[1]||'');const response=await fetch('/index.php',{method:'POST',body:fd,credentials:'same-origin',cache:'no-store'});"+
                      "return JSON.stringify(await response.json());}catch(_){return '';}})()";
        string raw=await BoundedConversationRead(view.ExecuteScriptAsync(script));
        Dictionary<string,object> data=raw==null?null:Json.Deserialize(raw) as Dictionary<string,object>;
        if(data==null){return action=="message"?new NotificationActionResult(false,false,"Відповідь не надійшла. Чернетку збережено.",true):new NotificationActionResult(false,true,"Дію не підтверджено. Відкладіть дзвінок у мобільному застосунку.",false);}
        bool ok=Convert.ToBoolean(data["ok"]);
        NotificationActionResult result=new NotificationActionResult(ok,!action.Equals("message",StringComparison.Ordinal)||ok,(string)data["message"],!ok);
        // The card is found by reference to the same NotificationItem. If it is already gone, Find
        // returns null and FinishNotification only checks whether the timer can stop.
        if(result.Closes){FinishNotification(visibleNotifications.Find(delegate(DesktopNotificationCard candidate){return candidate.Item==item;}),item);ShowNextNotification();}
        return result;
    }
    private async Task<bool> ActivateNotification(NotificationItem item)
    {
        if(!CurrentNotification(item)){return false;}
        // The account is captured before the identity check awaits. The check after it rejects the
        // click if the account switched or the item went stale in the meantime.
        string account=notificationAccount;
        if(!await VerifyNotificationIdentity(account)){ClearNotificationSubscription();return false;}
        if(account!=notificationAccount||!CurrentNotification(item)){return false;}
        RestoreWindow();
        if(tray!=null){tray.Visible=false;}
        if((item.Kind=="message"||item.Kind=="call"))
        {
            string peerLiteral=JsonValue(item.PeerId);
            string searchLiteral=JsonValue(item.AuthoritativeSearch());
            string messageLiteral=JsonValue(item.ResultId);
            await view.ExecuteScriptAsync("(function(){try{localStorage.setItem('qahelpChatList',"+searchLiteral+");"+
                                          "localStorage.setItem('qahelpOpenMessage',String("+messageLiteral+"));}catch(_)"+"{}})()");
            const DateTimeStyles DateTimePosition=DateTimeStyles.AdjustToUniversal|DateTimeStyles.AssumeUniversal;
            // created_at is read as UTC. If it cannot be parsed, nothing is marked read and the
            // click reports failure after the window is already restored.
            if(!CurrentNotification(item)||!DateTime.TryParse((string)item.Raw["created_at"],CultureInfo.InvariantCulture,DateTimePosition,out DateTime markedAt)){return false;}
            // When the view already shows this peer's page, it is navigated again so the page
            // picks up the localStorage keys written above.
            if("/?p=messages&with="+item.PeerId==view.Source.PathAndQuery){await view.ExecuteScriptAsync("window.location.href="+JsonValue(item.Url));}
            // The desktop ack is sent only after the server replies ok with a non-negative marked
            // count. Any other reply is swallowed, and the message stays unacknowledged.
            await view.ExecuteScriptAsync("(async function(){try{const response=await fetch('/?p=api&act=mark_read',{method:'POST',"+
                                          "headers:{'Content-Type':'application/x-www-form-urlencoded'},body:'before='+encodeURIComponent("+JsonValue(markedAt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss",CultureInfo.InvariantCulture))+")+'&with='+encodeURIComponent("+JsonValue(item.PeerId)+"),credentials:'same-origin',cache:'no-store'});const data=await response.json();if(data.ok==true&&Number(data.marked)>=0){window.SolleniaDesktopAck&&window.SolleniaDesktopAck('message',"+JsonValue(item.DocumentId)+","+JsonValue(item.ResultId)+");}else{throw new Error('not-marked');}}catch(_){}})()");
        }else if(status!=null&&status.Visibility!=Visibility.Visible)
        {
            await view.ExecuteScriptAsync("window.location.href="+JsonValue(item.Url));
        }
        return true;
    }
    private async Task<bool> VerifyNotificationIdentity(string account)
    {
        if(!Ready){return false;}
        try
        {
            string raw=await BoundedConversationRead(view.ExecuteScriptAsync("fetch('/index.php?p=api&act=mobile_account',{headers:{'Accept':'application/json'}}).then(r=>r.text())"));
            Dictionary<string,object> data=raw==null?null:Json.Deserialize(raw) as Dictionary<string,object>;
            // Authentication needs both the authenticated flag and a serial equal, by ordinal
            // comparison, to the account captured by the caller. A missing key or an unparsable
            // reply counts as not authenticated.
            NotificationSessionIdentity identity=data==null?new NotificationSessionIdentity(false,""):new NotificationSessionIdentity(Convert.ToBoolean(data.ContainsKey("authenticated")?data["authenticated"]:null)&&
                                                 string.Equals(data.ContainsKey("serial")?data["serial"] as string:null,account,StringComparison.Ordinal),
                                                 data.ContainsKey("serial")?data["serial"] as string:null);
            return identity.Authenticated;
        }catch{return false;}
    }
    private void FinishNotification(DesktopNotificationCard card,NotificationItem item)
    {
        if(card!=null)
        {
            visibleNotifications.Remove(card);
            if(!card.IsClosed){card.Close();}
        }
        // The timer stops once no cards remain. StartNotificationTimer creates a fresh one for the
        // next card.
        if(visibleNotifications.Count==0)
        {
            if(notificationTimer!=null){notificationTimer.Stop();notificationTimer=null;}
        }
    }
    private void TestNotification()
    {
        if(popup){return;}
        // Test items carry the current generation and Test=true, so they pass the account and
        // session checks in CurrentNotification.
        pendingNotifications.Enqueue(new NotificationItem{Test=true,Account="",Id="test:"+System.Guid.NewGuid().ToString("N"),Title="Свої у Європі · тест",Body="Панель сповіщень Windows працює. Тут видно відправника й текст повідомлення.",Url="https://test.cyneza.eu/",Epoch=notificationGeneration});
        ShowNextNotification();
    }
    private void DisposeDesktop()
    {
        InvalidateNotifications();
        if(notificationStack!=null){notificationStack.Close();}
        if(pollTimer!=null){pollTimer.Stop();}
        if(tray!=null){tray.Visible=false;tray.Dispose();}
        if(trayMenu!=null){trayMenu.Dispose();}
    }
    internal void QaFullscreen(bool value)
    {
        manualFullscreen=value;
        SetFullscreen(value);
    }
    internal bool QaFullscreenActive{get{return fullscreen&&toolbarChrome.Visibility==Visibility.Collapsed&&status.Visibility==Visibility.Collapsed;}}
    internal void QaHideToTray(){Close();}
    internal void QaRestore(){RestoreWindow();}
    internal bool QaTrayVisible{get{return tray!=null&&tray.Visible;}}
    internal void QaSyntheticNotification()
    {
        QaAllowSynthetic=true;
        TestNotification();
    }
    private void SetupUpdates()
    {
        if(popup||qa){return;}
        updateTimer=new DispatcherTimer{Interval=TimeSpan.FromHours(4)};
        updateTimer.Tick+=async delegate{
            await CheckForUpdates(false);
        };
        updateTimer.Start();
        // The first check is queued on the dispatcher so it runs after construction finishes, not
        // inside SetupUpdates.
        Dispatcher.BeginInvoke(new Action(async delegate{await CheckForUpdates(false);}));
    }
    private void UpdateText(string message,string state=null)
    {
        updateText=message;
        if(state!=null){updateState=state;}
        PublishUpdateState();
        if(updateDetails!=null){updateDetails.Text="Версія 3.1.14\n"+message+(updateLastCheck==DateTime.MinValue?"":"\nОстання перевірка: "+updateLastCheck.ToLocalTime().ToString("dd.MM.yyyy HH:mm"));}
        if(updateCheckButton!=null){updateCheckButton.IsEnabled=!updateChecking&&!updateApplying;}
        if(updateApplyButton!=null){updateApplyButton.Visibility=updateReady==null?Visibility.Collapsed:Visibility.Visible;updateApplyButton.IsEnabled=!updateChecking&&!updateApplying;}
    }
    private async void PublishUpdateState()
    {
        if(!Ready){return;}
        try
        {
            string json=Json.Serialize(new Dictionary<string,object>{{"kind","update"},{"state",updateState},{"text",updateText},{"version",MobileAppPolicy.Version},
                {"releaseUrl",WindowsRelease.ReleasesUrl},{"lastCheckUtc",updateLastCheck==DateTime.MinValue?"":updateLastCheck.ToUniversalTime().ToString("O")},
                {"versionPolicy",WindowsRelease.ApplicationVersionPolicy}});
            await view.CoreWebView2.CallDevToolsProtocolMethodAsync("Runtime.evaluate",Json.Serialize(new Dictionary<string,object>{{"expression",
                "window.chrome&&window.chrome.webview&&window.chrome.webview.postMessage("+json+")"}}));
        }catch{}
    }
    private async Task CheckForUpdates(bool manual)
    {
        // Automatic checks stop once a package is ready. A manual check still runs, so a newer
        // release can replace the ready one.
        if(!Ready||updateChecking||updateApplying||(updateReady!=null&&!manual)||updateLifetime.IsCancellationRequested)return;
        updateChecking=true;
        UpdateText("Перевіряємо GitHub…",null);
        try
        {
            WindowsReleaseCheck check=await WindowsReleaseCheck.ReadAsync(new Uri(MobileAppPolicy.Base),MobileAppPolicy.Version,updateLifetime.Token);
            updateLastCheck=DateTime.UtcNow;
            if(updateLifetime.IsCancellationRequested)return;
            if(check.Release==null){UpdateText(check.Message,"not-available");return;}
            // A release with the same version whose file still exists is not downloaded again.
            if(updateReady!=null&&string.Equals(check.Release.Version,updateReady.Version,StringComparison.Ordinal)&&File.Exists(updateReady.DownloadPath)){UpdateText("Версія "+check.Release.Version+" вже завантажена. Натисніть «Установити й перезапустити».","downloaded");return;}
            UpdateText("Доступне оновлення "+check.Release.Version+". Завантажуємо…","downloading");
            // The package is downloaded to a unique temp file and verified there. Only a package
            // that passed the hash and trust checks is moved into the updates folder.
            string temp=Path.Combine(Path.GetTempPath(),"Sollenia-Update-"+Guid.NewGuid().ToString("N"));
            string destination=Path.Combine(dataPath.TrimEnd(Path.DirectorySeparatorChar),"updates",Path.GetFileName(check.Release.DownloadUri.LocalPath));
            await DownloadUpdate(check.Release,temp);
            if(updateLifetime.IsCancellationRequested||disposed)throw new InvalidOperationException("Оновлення скасовано.");
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // File.Replace overwrites an earlier package with the same file name, and File.Move
            // handles the first download.
            if(File.Exists(destination))File.Replace(temp,destination,null,true);else File.Move(temp,destination);
            updateReady=new WindowsRelease(check.Release.Version,destination,check.Release.ExpectedHash,check.Release.DownloadUri,check.Release.Notes,check.Release.ManifestUri,check.Release.ManifestHash,check.Release.SignatureUri,check.Version.IsPreRelease,check.Release.MinimumPrevious);
            UpdateText("Оновлення "+check.Release.Version+" підготовлено й буде встановлене після закриття Свої. Можна встановити зараз, навіть під час розмови.","downloaded");
        }
        catch(Exception ex){UpdateText("Оновлення не завантажено: "+ex.Message+"\nВерсія 3.1.14 продовжує працювати.","failed");}
        finally{updateChecking=false;}
    }
    private async Task DownloadUpdate(WindowsRelease release,string destination)
    {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create(release.DownloadUri);
        request.Timeout=(int)TimeSpan.FromMinutes(15).TotalMilliseconds;
        request.ReadWriteTimeout=request.Timeout;
        request.UserAgent="Sollenia-Windows/"+MobileAppPolicy.Version+" update-check";
        // Cancelling updateLifetime aborts the request, which also covers a GetResponseAsync call
        // that is still waiting.
        using(updateLifetime.Token.Register(request.Abort))
        using(WebResponse response=await request.GetResponseAsync())
        using(Stream input=response.GetResponseStream())
        using(FileStream output=File.Create(destination))
        {
            // 52428800 bytes is 50 MiB. ContentLength is -1 when the server sends no length, so
            // the copy loop enforces the same limit on the bytes actually received.
            long total=response.ContentLength;if(total>52428800)throw new InvalidOperationException("Пакет оновлення занадто великий.");
            byte[] buffer=new byte[1024*1024];long copied=0;int read;while((read=await input.ReadAsync(buffer,0,buffer.Length,updateLifetime.Token))>0){output.Write(buffer,0,read);copied+=read;if(copied>52428800)throw new InvalidOperationException("Пакет оновлення занадто великий.");}
        }
        // The hash is lowercase hex without dashes, 64 characters for SHA-256, and is compared
        // through HashesEqual.
        string hash=BitConverter.ToString(System.Security.Cryptography.SHA256.Create().ComputeHash(File.ReadAllBytes(destination))).Replace("-","").ToLowerInvariant();
        if(!WindowsRelease.HashesEqual(hash,release.ExpectedHash))throw new InvalidOperationException("Контрольна сума не збігається.");
        ReleaseManifestVerification.RequireTrust(destination,WindowsRelease.Authenticode(destination));
    }
    private void AddUpdateSettings(StackPanel box,Window dialog)
    {
        if(popup){return;}
        box.Children.Add(new TextBlock{Text="Оновлення застосунку",FontSize=17,FontWeight=FontWeights.SemiBold,Margin=new Thickness(0,16,0,8)});
        updateDetails=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,8)};
        box.Children.Add(updateDetails);
        box.Children.Add(new TextBlock{Text="Автоматична перевірка при запуску, вході в акаунт та кожні 4 години. Оновлення завантажуються у фоні; розмови й незбережені дані не перериваються.",TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new Thickness(0,0,0,10)});
        updateCheckButton=Tool("Перевірити оновлення",async delegate{await CheckForUpdates(true);});
        // Setting updateChecking blocks any further check while the dialog and the window close,
        // so updateReady cannot change before the install starts on exit.
        box.Children.Add(updateCheckButton);updateApplyButton=Tool("Установити й перезапустити",delegate{if(updateReady==null){return;}updateChecking=true;dialog.Close();Close();});
        updateApplyButton.Margin=new Thickness(3,8,3,0);
        box.Children.Add(updateApplyButton);
        // The controls are cleared when the dialog closes, so later UpdateText calls skip controls
        // that no longer exist.
        dialog.Closed+=delegate{updateDetails=null;updateCheckButton=null;updateApplyButton=null;};
        UpdateText(updateText);
    }
    private async Task<bool> UpdateWorkIsSafe()
    {
        if(!Ready)return true;
        // The page counts as busy if any .msg element exists or the text mentions a call. A
        // timeout also counts as not idle.
        string raw=await BoundedConversationRead(view.ExecuteScriptAsync("(function(){var text=document.body.innerText||'';return (document.querySelector('.msg')||/телефон|connecting|дзвінку/.test(text))?'busy':'idle';})()"));
        return string.Equals(raw,"\"idle\"",StringComparison.Ordinal);
    }
    private async Task<bool> ApplyUpdateOnExit()
    {
        WindowsRelease release=updateReady;
        if(release==null||!release.OpenUntrusted())return false;
        bool launched=false;
        try
        {
            // Embedded quotes are doubled for the command line, for example a"b becomes a""b.
            string old=Process.GetCurrentProcess().Id.ToString(),arguments=BootLogPath==null?"":"--boot-log \""+BootLogPath.Replace("\"","\"\"")+"\"";
            var installer=new UpdateInstaller();
            var info=new ProcessStartInfo{FileName=installer.Prepare(release.DownloadPath,release.ExpectedHash),WorkingDirectory=Path.GetTempPath(),Arguments="--wait-for="+old+" --payload=\""+release.DownloadPath.Replace("\"","\"\"")+"\" --restart=\""+AppDomain.CurrentDomain.SetupInformation.ApplicationBase+"\" --profile=\""+dataPath+"\" --bootstrap-profile=\""+BootstrapProfile+"\" --expected-sha256="+release.ExpectedHash+" "+arguments,UseShellExecute=false,CreateNoWindow=true};
            Process process=Process.Start(info);
            // ConfirmRestart runs only if the installer exits with code 0 within 120 s. The method
            // reports launched as soon as the process starts.
            if(process!=null){launched=true;Task.Run(delegate{using(process){if(process.WaitForExit(120000)&&process.ExitCode==0)installer.ConfirmRestart();}});}
        }catch{}
        return launched;
    }
    private void DisposeUpdates()
    {
        if(updateTimer!=null){updateTimer.Stop();}
        if(!updateLifetime.IsCancellationRequested){updateLifetime.Cancel();}
    }
    private Task WaitQa(Func<bool> condition,int limit=5000)
    {
        var done=new ManualResetEvent(false);
        // The condition is polled every 50 ms on the dispatcher thread. The returned task ends
        // when the condition holds or after limit milliseconds, whichever comes first.
        Dispatcher.BeginInvoke(new Action(delegate{var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(50)};timer.Tick+=delegate{if(condition()){timer.Stop();done.Set();}};timer.Start();}));
        return Task.Run(delegate{done.WaitOne(limit);});
    }
    private static void SaveCard(DesktopNotificationCard card,string file,double dpi=96)
    {
        // The bitmap size scales with dpi/96. For example, a card 360 wide rendered at 144 dpi
        // becomes 540 pixels wide.
        card.UpdateLayout();RenderTargetBitmap bitmap=new RenderTargetBitmap((int)Math.Ceiling(card.ActualWidth*dpi/96),(int)Math.Ceiling(card.ActualHeight*dpi/96),dpi,dpi,System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(card);PngBitmapEncoder encoder=new PngBitmapEncoder();encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using(FileStream stream=File.Create(file))encoder.Save(stream);
    }
}
}
