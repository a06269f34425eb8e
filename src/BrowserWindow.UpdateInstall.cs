/*
 * Decides whether an app update may be installed now, and launches the installer.
 * CurrentVideoCallStateAsync runs a script in every open BrowserWindow's page to check for a call,
 * unsaved input, an attached file or a send in progress. It returns true only when every live
 * window reports idle. RunWindowsUpdateAsync checks UpdateWorkIsSafe both before and after
 * verifying the package, then starts the installer. The updateApplying flag stops two runs from
 * overlapping. WaitForQaAsync polls a condition on a fixed interval.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : Window
    {
        /// <summary>
        /// The result is false if any live window is not ready, is not on a trusted source, fails
        /// NotificationWorkIsSafe, throws, or gives any answer other than true. Disposed windows
        /// are skipped, so if no live windows exist the result is true.
        /// </summary>
        private async Task<bool> CurrentVideoCallStateAsync()
        {
            if (qa || disposed) return false;
            foreach (var candidate in Application.Current.Windows.OfType<BrowserWindow>().ToArray())
            {
                if (candidate.disposed) continue;
                if (!candidate.NotificationWorkIsSafe()) return false;
                if (!candidate.Ready || !Policy.Trusted(candidate.view.CoreWebView2.Source)) return false;
                var sourceCore = candidate.view.CoreWebView2;
                // These are captured before the await so the later checks can tell whether the
                // window navigated or swapped its WebView2 core while the script ran. A stale
                // answer counts as not idle.
                var sourceGeneration = candidate.navigationCount;
                try
                {
                    var raw = await sourceCore.ExecuteScriptAsync("(()=>{const call=window.solleniaCalls,snapshot=call&&call.snapshot;if(window.solleniaCallActive===true||call&&call.active||snapshot&&(snapshot.pending||['ringing','connecting','active'].includes(snapshot.status))||document.body&&document.body.classList.contains('sollenia-call-active'))return false;const work=(()=>{const editor=(()=>{const root=document.getElementById('home-settings79');if(!root)return {active:false,dirty:false,busy:false,saving:false};try{const api=window.svHome79,state=api&&typeof api.hostState==='function'?api.hostState():null;if(state&&state.active===true&&['dirty','busy','saving'].every(key=>typeof state[key]==='boolean'))return {active:true,dirty:state.dirty,busy:state.busy,saving:state.saving};}catch(_){}const dirty=root.getAttribute('data-h79-dirty'),busy=root.getAttribute('data-h79-busy');if(root.getAttribute('data-h79-init')!=='ready'||!['true','false'].includes(dirty)||!['true','false'].includes(busy))return {active:true,dirty:true,busy:true,saving:false};return {active:true,dirty:dirty==='true',busy:busy==='true',saving:busy==='true'};})();const fields=Array.from(document.querySelectorAll('#messageBody,#solleniaCallChatText,#groupMessageBody,#refSavedForm textarea')).some(e=>(e.value||'').trim().length>0);const tracked=editor.active?window.__solleniaHostOutsideEditorDirty===true:window.__solleniaHostDirty===true;return {EditorActive:editor.active,EditorDirty:editor.dirty,Busy:editor.busy||editor.saving,OtherDirty:tracked||fields,DocumentId:window.solleniaHostInfo&&typeof window.solleniaHostInfo.documentId==='string'?window.solleniaHostInfo.documentId:'',DocumentUrl:location.href};})();if(work.Busy||work.EditorDirty||work.OtherDirty)return false;for(const form of document.querySelectorAll('form')){if(form.classList.contains('mail-sending')||form.getAttribute('aria-busy')==='true')return false;const recorder=form.mailRecorder&&form.mailRecorder.state;if(recorder&&(recorder.hasDraft||recorder.sending||['ready','recording','paused','preparing','loading','processing','sending'].includes(recorder.phase)))return false;const camera=form.mailCamera&&form.mailCamera.state,phase=typeof camera==='string'?camera:camera&&camera.phase;if(camera&&(camera.hasDraft||camera.sending||['preview','preparing','live','loading','native','sending'].includes(phase)))return false;if(form.mailComposer&&typeof form.mailComposer.hasFile==='function'&&form.mailComposer.hasFile())return false;}if(Array.from(document.querySelectorAll('input[type=file]')).some(input=>input.files&&input.files.length))return false;return !Array.from(document.querySelectorAll('#messageBody,#groupMessageBody,#solleniaCallChatText,#refSavedForm textarea,[contenteditable=true],[contenteditable=\"\"]')).some(e=>e.isContentEditable?(e.textContent||'').trim().length>0:(e.value||'').trim().length>0);})()");
                    // ExecuteScriptAsync returns the script result as JSON, so an idle page yields
                    // exactly the text true.
                    if (raw != "true" || !candidate.Ready || sourceGeneration != candidate.navigationCount ||
                        !ReferenceEquals(sourceCore, candidate.view.CoreWebView2) || !Policy.Trusted(sourceCore.Source)) return false;
                }
                catch { return false; }
            }
            return true;
        }

        private async Task<bool> RunWindowsUpdateAsync()
        {
            // An earlier check must have set both updateReady and updatePackage. updateApplying
            // rejects a second call while one is already running.
            if (qa || popup || disposed || updateChecking || updateApplying || updateReady == null ||
                string.IsNullOrEmpty(updatePackage)) return false;
            if (!await UpdateWorkIsSafe()) { UpdateText("Оновлення відкладено до завершення дзвінка й збереження введених даних.", "deferred"); return false; }
            updateApplying = true;
            UpdateText("Готуємо встановлення оновлення…", "installing");
            try
            {
                // These are copied to locals so verification and launch use one consistent release
                // and path, even if the fields change during the awaits.
                var release = updateReady;
                var path = updatePackage;
                await Task.Run(() => WindowsUpdatePolicy.VerifyPackage(path, release));
                // This is checked again because verification ran on a background thread, and a
                // call or unsaved input may have started in the meantime.
                if (!await UpdateWorkIsSafe()) { UpdateText("Оновлення відкладено: з’явився дзвінок або незбережені дані. Застосунок залишається відкритим.", "deferred"); return false; }
                var startInfo = new ProcessStartInfo
                {
                    FileName = path,
                    Arguments = WindowsUpdatePolicy.Arguments(Process.GetCurrentProcess().Id, updateRestart),
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(path),
                    CreateNoWindow = true
                };
                var process = Process.Start(startInfo);
                if (process == null) throw new IOException("installer_start");
                // Only the handle is released here, and the installer keeps running. Returning
                // true means the launch succeeded, not that the installation finished.
                process.Dispose();
                return true;
            }
            catch
            {
                // Any failure ends up here and reports an error status. This includes verification
                // throwing or Process.Start returning null.
                UpdateText("Не вдалося запустити оновлення. Спробуйте ще раз у налаштуваннях застосунку.", "error");
                return false;
            }
            finally { updateApplying = false; }
        }

        private async Task WaitForQaAsync(Func<bool> condition, int limit)
        {
            // The loop polls every 50 ms for limit/50 attempts, so limit is in milliseconds; a
            // limit of 1000 gives 20 checks. A limit below 50 gives no checks and throws at once.
            for (var attempt = 0; attempt < limit / 50; attempt++)
            {
                if (condition()) return;
                await Task.Delay(50);
            }
            throw new Exception("Timed out waiting for isolated QA event.");
        }
    }
}
