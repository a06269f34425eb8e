/*
 * Fetches a release manifest, downloads and verifies a newer package in the background, and
 * installs it when the app exits. CheckForUpdates reads the manifest under a 25-second limit
 * linked to updateLifetime, then either reuses a verified file already in Updates or calls
 * DownloadUpdate. When a package is ready it records updatePackage and updateReady. Check requests
 * that arrive during a running check collapse into one rerun through updateChecking and
 * updateCheckAgain. InstallReadyUpdateOnExit proceeds only with a ready package and once
 * UpdateWorkIsSafe allows, and it sets updateRestart around ExitApplication.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Web.UI;

namespace Sollenia.SharedUi
{
    sealed partial class BrowserWindow : Window
    {
        async System.Threading.Tasks.Task CheckForUpdates(bool automatic)
        {
            if (popup || qa || disposed || updateLifetime.IsCancellationRequested || updateApplying) return;
            // A request made while a check is running only sets the flag, and the finally block
            // then queues a single rerun, however many requests came in.
            if (updateChecking) { updateCheckAgain = true; return; }
            updateChecking = true;
            UpdateText("Перевіряємо оновлення…", "checking");
            try
            {
                WindowsRelease release;
                using (var cancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token))
                {
                    // The linked source ends the request after 25 seconds, or earlier when
                    // updateLifetime is cancelled.
                    cancellation.CancelAfter(TimeSpan.FromSeconds(25));
                    var cancellationToken = cancellation.Token;
                    var request = WindowsUpdatePolicy.Request(WindowsUpdatePolicy.ManifestUrl);
                    // GetResponseAsync takes no token, so cancellation reaches the request only by
                    // aborting it through this registration.
                    using (var registration = cancellationToken.Register(request.Abort))
                    using (var response = (System.Net.HttpWebResponse)await request.GetResponseAsync())
                    {
                        // This call passes -1L, where DownloadUpdate passes the package size.
                        WindowsUpdatePolicy.CheckResponse(response, WindowsUpdatePolicy.ManifestUrl, -1L);
                        // A known Content-Length that is too large fails early, but the read loop
                        // still enforces the limit when the length is missing.
                        if (response.ContentLength > WindowsUpdatePolicy.ManifestLimit) throw new InvalidDataException("manifest_size");
                        using (var stream = response.GetResponseStream()) using (var buffer = new MemoryStream())
                        {
                            var chunk = new byte[4096]; int read;
                            while ((read = await stream.ReadAsync(chunk, 0, chunk.Length, cancellationToken)) > 0)
                            {
                                // The limit is checked before each write, so the buffer never
                                // grows past ManifestLimit even when the header understated the
                                // size.
                                if (buffer.Length + read > WindowsUpdatePolicy.ManifestLimit) throw new InvalidDataException("manifest_size");
                                buffer.Write(chunk, 0, read);
                            }
                            // The strict UTF8Encoding throws on invalid bytes, so a malformed
                            // manifest ends in the general catch.
                            release = WindowsUpdatePolicy.Parse(new System.Text.UTF8Encoding(false, true).GetString(buffer.ToArray()), Policy.Version, WindowsUpdatePolicy.CurrentCode);
                        }
                    }
                }
                updateLastCheck = DateTime.UtcNow;
                // An equal version code means the installed build is current, so any earlier ready
                // or available release is cleared.
                if (release.VersionCode == WindowsUpdatePolicy.CurrentCode)
                {
                    updateReady = updateAvailable = null; updatePackage = "";
                    UpdateText("Установлена найновіша версія.", "current"); return;
                }
                // Ready state is cleared before downloading, so a failed download leads the catch
                // blocks to report failure, not an already downloaded update.
                updateReady = null; updatePackage = ""; updateAvailable = release;
                UpdateText("Завантажуємо оновлення " + release.Version + " у фоні…", "downloading");
                var directory = Path.Combine(dataPath, "Updates");
                Directory.CreateDirectory(directory);
                var destination = Path.Combine(directory, release.FileName);
                var verified = false;
                // A file left at the destination is kept only if it verifies on the thread pool;
                // any exception from verification sends it to download again.
                if (File.Exists(destination)) { try { await System.Threading.Tasks.Task.Run(delegate { WindowsUpdatePolicy.VerifyPackage(destination, release); }); verified = true; } catch { } }
                if (!verified) await DownloadUpdate(release, destination);
                // If the window was disposed during the download, the result is not recorded.
                if (!disposed) { updatePackage = destination; updateReady = release; UpdateText("Версію " + release.Version + " завантажено. Вона встановиться при виході із застосунку, коли немає дзвінка чи незбережених даних.", "ready"); }
            }
            catch (OperationCanceledException) { if (!disposed) UpdateText(updateReady != null ? "Оновлення вже завантажено. Повторимо перевірку пізніше." : "Перевірку перервано. Спробуємо автоматично пізніше.", "error"); }
            catch (Exception) { if (!disposed) UpdateText(updateReady != null ? "Оновлення завантажено. Нову перевірку виконати не вдалося." : "Не вдалося перевірити або безпечно завантажити оновлення. Повторимо автоматично; також можна перевірити вручну.", "error"); }
            finally
            {
                updateChecking = false;
                // Re-applies the current text with a null state once the busy flag is cleared.
                UpdateText(updateText, null);
                // BeginInvoke starts the rerun after this call has fully unwound, so the new check
                // sees updateChecking as false.
                if (updateCheckAgain && !disposed && !updateLifetime.IsCancellationRequested) { updateCheckAgain = false; Dispatcher.BeginInvoke(new Action(delegate { CheckForUpdates(true); })); }
            }
        }

        async void InstallReadyUpdateOnExit(System.Windows.Window dialog)
        {
            // Returns early when nothing is ready or a check or install is running.
            if (updateReady == null || updateChecking || updateApplying) return;
            if (!await UpdateWorkIsSafe())
            {
                // The dialog stays open so the user can try again after finishing the call or
                // saving.
                System.Windows.MessageBox.Show(dialog, "Завершіть дзвінок і збережіть введені дані. Після цього можна встановити оновлення.", "Оновлення застосунку", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Asterisk);
                return;
            }
            dialog.Close();
            // The flag is reset in finally even if ExitApplication throws.
            updateRestart = true;
            try { await ExitApplication(); }
            finally { updateRestart = false; }
        }
        async void VersionCheck_Click(object sender, System.Windows.RoutedEventArgs e) { await CheckForUpdates(true); }
        async System.Threading.Tasks.Task DownloadUpdate(WindowsRelease release, string destination)
        {
            // A random suffix keeps each attempt's temporary file separate, and the outer finally
            // deletes it on every outcome.
            var partial = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
            try
            {
                using (var cancellation = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(updateLifetime.Token))
                {
                    // The whole download has a ten-minute limit that is also linked to
                    // updateLifetime.
                    cancellation.CancelAfter(TimeSpan.FromMinutes(10));
                    var cancellationToken = cancellation.Token;
                    var request = WindowsUpdatePolicy.Request(release.Url);
                    using (var registration = cancellationToken.Register(request.Abort))
                    using (var response = (System.Net.HttpWebResponse)await request.GetResponseAsync())
                    {
                        WindowsUpdatePolicy.CheckResponse(response, release.Url, release.Size);
                        using (var source = response.GetResponseStream())
                        using (var target = new FileStream(partial, FileMode.CreateNew, FileAccess.Write, FileShare.None, 64 * 1024, true))
                        {
                            var buffer = new byte[64 * 1024]; long total = 0; int read;
                            while ((read = await source.ReadAsync(buffer, 0, buffer.Length, cancellationToken)) > 0)
                            {
                                total += read;
                                // Reading stops as soon as the running count passes release.Size,
                                // before those bytes are written.
                                if (total > release.Size) throw new InvalidDataException("oversize_package");
                                await target.WriteAsync(buffer, 0, read, cancellationToken);
                            }
                            // A body shorter than declared is rejected, for example 900 bytes
                            // received for a 1000-byte release.
                            if (total != release.Size) throw new InvalidDataException("incomplete_package");
                            await target.FlushAsync(cancellationToken);
                        }
                    }
                    cancellationToken.ThrowIfCancellationRequested();
                    // Verification runs on the complete, flushed partial file before it can take
                    // the destination name.
                    await System.Threading.Tasks.Task.Run(delegate { WindowsUpdatePolicy.VerifyPackage(partial, release); }, cancellationToken);
                    cancellationToken.ThrowIfCancellationRequested();
                    // File.Replace overwrites a leftover file that failed verification, and
                    // File.Move is used when there is none.
                    if (File.Exists(destination)) File.Replace(partial, destination, null); else File.Move(partial, destination);
                }
            }
            finally { try { if (File.Exists(partial)) File.Delete(partial); } catch { } }
        }
    }
}
