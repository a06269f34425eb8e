/*
 * Starts the WPF application with one BrowserWindow. Outside QA mode, a named mutex keeps one copy
 * per session: a second launch signals a named event and exits, and the first copy restores its
 * window in response.
 */
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace Sollenia.SharedUi
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            // With --qa, the mutex and the event are never created, so the single-instance check
            // is skipped.
            bool qa = args.Contains("--qa");
            bool firstInstance = true; Mutex single = null;
            EventWaitHandle showEvent = null;
            const string mutexName = @"Local\SolleniaEurope.SharedUi.3";
            const string showEventName = @"Local\SolleniaEurope.SharedUi.Show";
            if (!qa)
            {
                // The creator owns the mutex until the finally block releases it; firstInstance is
                // false when the name already exists.
                single = new Mutex(true, mutexName, out firstInstance);
                if (!firstInstance)
                {
                    // A failure to open or set the event, for example when the first copy has not
                    // created it yet, is ignored, and this launch still exits.
                    try { using (EventWaitHandle show = EventWaitHandle.OpenExisting(showEventName)) show.Set(); }
                    catch { }
                    single.Dispose();
                    return;
                }
                showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, showEventName);
            }
            Application app = new Application { ShutdownMode = ShutdownMode.OnLastWindowClose };
            // Every unhandled UI-thread exception becomes a message box and is marked handled, so
            // the application keeps running.
            app.DispatcherUnhandledException += (sender, e) => { MessageBox.Show("Не вдалося завершити дію. Спробуйте ще раз. Якщо сторінка зупинилася, скористайтеся «Оновити».", "Свої у Європі"); e.Handled = true; };
            BrowserWindow window = new BrowserWindow(qa, false, null, null, null);
            RegisteredWaitHandle showRegistration = null;
            if (showEvent != null)
                showRegistration = ThreadPool.RegisterWaitForSingleObject(showEvent, delegate(object state, bool timedOut) { app.Dispatcher.BeginInvoke((Action)window.QaRestore); }, null, Timeout.Infinite, false);
            try { app.Run(window); }
            finally
            {
                if (showRegistration != null) showRegistration.Unregister(null);
                if (showEvent != null) showEvent.Dispose();
                // ReleaseMutex has to run on the thread that acquired the mutex, and here that is
                // the Main thread in both places.
                if (single != null) { single.ReleaseMutex(); single.Dispose(); }
            }
        }
    }
}
