/*
 * Holds plain data for notifications and action results, and a tray-icon balloon driven through
 * the Win32 Shell_NotifyIcon API. NativeBalloon creates a hidden message-only window and registers
 * one tray icon on it. It shows balloons by changing that icon's info fields, and turns the
 * shell's callback messages into Shown, Clicked and Closed events. Dispose removes the tray icon,
 * destroys the window and disposes the Icon given to the constructor, so the caller hands that
 * Icon over.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sollenia.SharedUi {
    internal sealed class NotificationItem {
        public string Account, Id, Title, Body, Url, Kind, Avatar, DocumentId, CallKind, ConversationType, ConversationId;
        public long ResultId, AcknowledgedThrough;
        public int Epoch;
        public bool Test, Silent, CanReply, CanRead, CanAnswer, CanDecline;
        public DateTime ExpiresUtc = DateTime.MaxValue, CreatedUtc = DateTime.UtcNow;
    }

    internal sealed class NativeBalloon : NativeWindow, IDisposable {
        /// <summary>
        /// WM_APP plus 13 is the private message the shell posts back to this window.
        /// </summary>
        const int Callback = 0x8000 + 13;
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct Data {
            public int cbSize;
            public IntPtr hWnd;
            public uint uID, uFlags, uCallbackMessage;
            public IntPtr hIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip;
            public uint dwState, dwStateMask;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo;
            public uint uTimeoutOrVersion;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle;
            public uint dwInfoFlags;
            public Guid guidItem;
            public IntPtr hBalloonIcon;
        }
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)] static extern bool Shell_NotifyIcon(uint message, ref Data data);

        Data data;
        bool disposed;
        readonly Icon icon;
        public event EventHandler Shown, Clicked, Closed;
        public bool Accepted { get; private set; }
        public bool Silent { get; private set; }
        public NativeBalloon(Icon image) {
            icon = image;
            // A parent of -3 (HWND_MESSAGE) makes a message-only window that is never shown but
            // still receives the tray callbacks.
            CreateHandle(new CreateParams { Caption = "Свої — сповіщення", Parent = new IntPtr(-3) });
            data = new Data {
                cbSize = Marshal.SizeOf(typeof(Data)), hWnd = Handle, uID = 1,
                uFlags = 0x01 | 0x02 | 0x04, uCallbackMessage = Callback, hIcon = image.Handle,
                szTip = "Свої у Європі", szInfo = "", szInfoTitle = "", hBalloonIcon = image.Handle
            };
            // NIM_ADD registers the icon. If it fails, Accepted stays false and Show refuses every
            // balloon.
            Accepted = Shell_NotifyIcon(0, ref data);
            // NIM_SETVERSION with version 4 makes the shell put the event code in the low word of
            // LParam, which WndProc reads.
            data.uTimeoutOrVersion = 4;
            Shell_NotifyIcon(4, ref data);
        }
        public bool Show(string title, string body, bool silent) {
            if (disposed || !Accepted) return false;
            // Only NIF_INFO is set, so the modify touches just the balloon fields. The info flags
            // ask for the user icon, a large icon and respect for quiet time, and add no-sound
            // when silent.
            Silent = silent; data.uFlags = 0x10;
            data.szInfoTitle = title; data.szInfo = body; data.dwInfoFlags = 0x04 | 0x20 | 0x80 | (silent ? 0x10u : 0);
            return Shell_NotifyIcon(1, ref data);
        }
        protected override void WndProc(ref Message message) {
            if (message.Msg == Callback) {
                // Low-word codes: WM_USER+2 means the balloon was shown, +5 means the user clicked
                // it, and +3 (hidden) and +4 (timed out) both raise Closed.
                int code = (int)(message.LParam.ToInt64() & 0xffff);
                if (code == 1024 + 2 && Shown != null) Shown(this, EventArgs.Empty);
                else if (code == 1024 + 5 && Clicked != null) Clicked(this, EventArgs.Empty);
                else if ((code == 1024 + 3 || code == 1024 + 4) && Closed != null) Closed(this, EventArgs.Empty);
            }
            // Every message, including the callback, still goes to the default handling.
            base.WndProc(ref message);
        }
        public void Dispose() {
            if (disposed) return;
            // Setting this first makes a second Dispose do nothing and makes Show return false
            // afterwards.
            disposed = true;
            data.uFlags = 0;
            // NIM_DELETE removes the tray icon before the window it points at is destroyed.
            Shell_NotifyIcon(2, ref data);
            DestroyHandle();
            icon.Dispose();
        }
    }

    internal sealed class NotificationActionResult { public bool Ok, Uncertain; public string Error; }

    internal sealed class NotificationSessionIdentity {
        public readonly bool Authenticated;
        public NotificationSessionIdentity(bool authenticated, string account) { Authenticated = authenticated; }
    }
}
