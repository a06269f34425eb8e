/*
 * Hosts notification cards in a borderless, topmost, transparent window anchored to the
 * bottom-right of the work area. Calls sit in an upper scrollable lane and other items in a lower
 * one, beneath a header that shows the count and a scroll-to-top button. Standalone hands out one
 * shared instance and recreates it once that instance has closed. Add and Remove move cards into
 * and out of the lanes and resize the window. Card size changes and system parameter changes are
 * merged through QueueLayout into one deferred ResizeToContent. Removing the last card closes the
 * window, and closing is refused while any card reports a draft.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Sollenia.SharedUi {
    // Notifications and calls use independent lanes; the whole stack is capped by
    // the system work area.
    sealed class DesktopNotificationStack : Window {
        static DesktopNotificationStack standalone;
        internal static DesktopNotificationStack Standalone {
            get {
                // A closed WPF window cannot be shown again, so a fresh instance replaces one
                // whose close has completed.
                if (standalone == null || standalone.IsClosed) standalone = new DesktopNotificationStack();
                return standalone;
            }
        }

        readonly StackPanel calls = new StackPanel();
        readonly StackPanel messages = new StackPanel();
        readonly ScrollViewer callScroll = new ScrollViewer();
        readonly ScrollViewer messageScroll = new ScrollViewer();
        readonly TextBlock count = new TextBlock { Foreground = System.Windows.Media.Brushes.White, FontSize = 12, VerticalAlignment = VerticalAlignment.Center };
        readonly Button newest = new Button {
            Content = "До нових ↑", FontSize = 11, Padding = new Thickness(6,2,6,2), Visibility = Visibility.Collapsed
        };
        readonly Grid layout = new Grid();
        bool closed;
        /// <summary>
        /// True while a deferred resize is queued, so a burst of card size changes produces a
        /// single ResizeToContent.
        /// </summary>
        bool layoutPending;

        internal DesktopNotificationStack() {
            Title = "Свої у Європі · Сповіщення";
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            ShowInTaskbar = false;
            // Together with Focusable false, this lets the window appear without taking focus from
            // the window the user is working in.
            ShowActivated = false;
            Topmost = true;
            AllowsTransparency = true;
            Background = System.Windows.Media.Brushes.Transparent;
            SizeToContent = SizeToContent.Manual;
            Focusable = false;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;

            // Header row and call lane size to their content, and the call lane's height is set
            // explicitly in ResizeToContent; the message lane takes the remaining star row.
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            layout.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            var top = new DockPanel { Margin = new Thickness(6,0,6,6) };
            DockPanel.SetDock(newest, Dock.Right);
            // The button is added first and docked right, so the count text, as the last child,
            // fills the rest of the header.
            top.Children.Add(newest); top.Children.Add(count);
            var chrome = new Border {
                Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(235,23,29,34)),
                CornerRadius = new CornerRadius(8), Padding = new Thickness(8,5,8,5),
                Margin = new Thickness(0,0,0,6), Child = top
            };
            layout.Children.Add(chrome);

            callScroll.Content = calls; messageScroll.Content = messages;
            foreach (var s in new[] { callScroll, messageScroll }) {
                s.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
                s.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
                // Pixel-based scrolling keeps VerticalOffset in device-independent pixels, which
                // is what lets Add shift the offset by a card's height.
                s.CanContentScroll = false; s.Focusable = false;
            }
            Grid.SetRow(callScroll, 1); Grid.SetRow(messageScroll, 2);
            layout.Children.Add(callScroll); layout.Children.Add(messageScroll);
            Content = layout;
            newest.Click += delegate { messageScroll.ScrollToTop(); };
            // Newest cards are inserted at the top, so the button appears once the reader has
            // scrolled more than 4 pixels away from them.
            messageScroll.ScrollChanged += delegate { newest.Visibility = messageScroll.VerticalOffset > 4 ? Visibility.Visible : Visibility.Collapsed; };
            SizeChanged += delegate { Position(); };
            Closed += delegate { closed = true; };
            // A static event keeps the window reachable, so this handler is removed again in
            // OnClosed.
            SystemParameters.StaticPropertyChanged += SystemChanged;
        }

        void SystemChanged(object sender, PropertyChangedEventArgs e) { if (!closed) QueueLayout(); }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e) {
            if (calls.Children.OfType<DesktopNotificationCard>().Concat(messages.Children.OfType<DesktopNotificationCard>()).Any(card => card.HasDraft)) e.Cancel = true;
            base.OnClosing(e);
        }

        protected override void OnClosed(EventArgs e) {
            closed = true;
            SystemParameters.StaticPropertyChanged -= SystemChanged;
            // Snapshot the cards so the enumeration is not disturbed if closing a card changes the
            // panels' children.
            foreach (var card in calls.Children.OfType<DesktopNotificationCard>().Concat(messages.Children.OfType<DesktopNotificationCard>()).ToArray()) card.Close();
            base.OnClosed(e);
        }

        internal void Add(DesktopNotificationCard card) {
            if (closed) return;
            // Only the kind "call" selects the call lane; any other kind, including null, goes to
            // the message lane.
            var stack = card.Item.Kind == "call" ? calls : messages;
            if (stack.Children.Contains(card)) return;
            // The user counts as reading if the message lane has focus or the mouse, or is
            // scrolled more than 1 pixel from the top; the offset is captured before the insert
            // changes it.
            var keepReading = messageScroll.IsKeyboardFocusWithin || messageScroll.IsMouseOver || messageScroll.VerticalOffset > 1;
            var offset = messageScroll.VerticalOffset;
            card.Margin = new Thickness(0,0,0,7);
            // Calls remain pinned above. Both lanes are themselves scrollable when
            // they exceed their share of the work area.
            stack.Children.Insert(0, card);
            // Unsubscribed again in Remove, so only cards still in a lane trigger relayout.
            card.SizeChanged += CardSizeChanged;
            ResizeToContent();
            if (!IsVisible) Show();
            // Forces measure and arrange so card.ActualHeight is valid for the scroll compensation
            // below.
            UpdateLayout();
            if (stack == messages) {
                // Example: a reader at offset 200 and a new 120-pixel card with a 7-pixel bottom
                // margin scroll to 327, so the same content stays in view.
                if (keepReading) messageScroll.ScrollToVerticalOffset(offset + card.ActualHeight + card.Margin.Top + card.Margin.Bottom);
                else messageScroll.ScrollToTop();
            }
            if (stack == calls) {
                callScroll.ScrollToTop();
                var focus = Keyboard.FocusedElement as FrameworkElement;
                // A new call can shrink the message lane, so an element focused there is scrolled
                // back into view.
                if (focus != null && messages.IsKeyboardFocusWithin) focus.BringIntoView();
            }
        }

        internal void Remove(DesktopNotificationCard card) {
            var stack = card.Item.Kind == "call" ? calls : messages;
            // Cards that are not in their lane are ignored, so repeated removals are harmless.
            if (!stack.Children.Contains(card)) return;
            card.SizeChanged -= CardSizeChanged;
            stack.Children.Remove(card);
            ResizeToContent();
            // OnClosed sets closed before closing its cards, so removals during shutdown do not
            // call Close again.
            if (Count == 0 && !closed) Close();
        }

        void CardSizeChanged(object sender, SizeChangedEventArgs e) { QueueLayout(); }
        void QueueLayout() {
            if (layoutPending || closed) return;
            layoutPending = true;
            // Loaded priority runs after pending layout and render work, so the resize sees the
            // cards' new sizes; the flag is cleared first so later changes can queue again.
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Loaded, (Action)delegate {
                layoutPending = false;
                if (!closed) ResizeToContent();
            });
        }

        void ResizeToContent() {
            if (closed) return;
            var work = SystemParameters.WorkArea;
            // Example: a 1920-wide work area gives 370, and a 150-wide one gives 180; cards get 18
            // pixels less than the window.
            Width = Math.Max(180, Math.Min(370, work.Width - 24));
            var inner = Width - 18;
            foreach (var card in calls.Children.OfType<DesktopNotificationCard>().Concat(messages.Children.OfType<DesktopNotificationCard>())) card.Width = inner;
            // Measuring with unbounded height yields each lane's natural height in DesiredSize.
            calls.Measure(new Size(inner, double.PositiveInfinity));
            messages.Measure(new Size(inner, double.PositiveInfinity));
            // The 24 pixels leave the 12-pixel gaps used by Position above and below; the header
            // is a fixed allowance, not a measurement.
            var managedHeight = Math.Max(80, work.Height - 24);
            var header = 38.0;
            // Example: a 1040-high work area gives 1016 managed, so calls may take up to 467.36
            // when messages exist, or 873.76 when they do not.
            var callHeight = Math.Min(calls.DesiredSize.Height, Math.Max(48, managedHeight * (messages.Children.Count > 0 ? .46 : .86)));
            callScroll.Height = callHeight;
            callScroll.Visibility = calls.Children.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            // Example: calls need 200 and messages 2000 in 1016 managed height, so messages get
            // 1016 - 38 - 200 = 778 and the window is 1016 high.
            var messageHeight = Math.Min(messages.DesiredSize.Height, Math.Max(0, managedHeight - header - callHeight));
            Height = Math.Max(header, Math.Min(managedHeight, header + callHeight + messageHeight));
            count.Text = "Сповіщення · " + Count;
            Position();
        }

        void Position() {
            var work = SystemParameters.WorkArea;
            // The window is anchored 12 pixels from the right and bottom, and Math.Max keeps it at
            // least 12 pixels from the left and top.
            Left = Math.Max(work.Left + 12, work.Right - Width - 12);
            Top = Math.Max(work.Top + 12, work.Bottom - Height - 12);
        }

        /// <summary>
        /// A card counts as exposed when at least min(96, half its height) of it lies inside its
        /// lane's viewport and it overlaps horizontally; for example, a 150-pixel card needs 75
        /// visible pixels and a 300-pixel card needs 96.
        /// </summary>
        internal bool IsExposed(DesktopNotificationCard card) {
            if (closed || !IsVisible || !card.IsVisible) return false;
            var viewport = card.Item.Kind == "call" ? callScroll : messageScroll;
            try {
                // TransformToAncestor throws when the card is not under that viewport, which is
                // reported as not exposed.
                var box = card.TransformToAncestor(viewport).TransformBounds(new Rect(0, 0, card.ActualWidth, card.ActualHeight));
                var visible = Math.Min(box.Bottom, viewport.ActualHeight) - Math.Max(box.Top, 0);
                return visible >= Math.Min(96, card.ActualHeight * .5) && box.Right > 0 && box.Left < viewport.ActualWidth;
            } catch { return false; }
        }
        /// <summary>
        /// No card is shown and no resize is queued.
        /// </summary>
        internal bool IsStandby { get { return Count == 0 && !layoutPending; } }
        internal bool IsClosed { get { return closed; } }
        internal int Count { get { return calls.Children.Count + messages.Children.Count; } }
        internal int CallCount { get { return calls.Children.Count; } }
        internal double QaScrollOffset { get { return messageScroll.VerticalOffset; } }
        internal double QaScrollableHeight { get { return messageScroll.ScrollableHeight; } }
        internal double QaMessageViewport { get { return messageScroll.ViewportHeight; } }
        /// <summary>
        /// The layout pass makes the offset take effect before the scroll values above are read.
        /// </summary>
        internal void QaScrollTo(double value) { messageScroll.ScrollToVerticalOffset(value); UpdateLayout(); }
    }
}
