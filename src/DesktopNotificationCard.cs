/*
 * Shows an incoming message or call as a WPF card and sends the user's choice back to the host.
 * The constructor builds one of two layouts from the NotificationItem. A call gets an avatar, a
 * call-kind label, an optional decline/answer pair and a text-only "write a message" button. A
 * message gets an avatar, time, title, body, an optional inline reply box, and an open button that
 * may be paired with a read button. Button clicks go through Send, which awaits the
 * ActionRequested delegate, or through Open, which awaits OpenRequested. Both share the closed,
 * busy and uncertain flags and disable the controls through SetEnabled while they wait. Show adds
 * the card to a DesktopNotificationStack, and Close removes it once, stops the ring timer and
 * raises Closed.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace Sollenia.SharedUi
{
    /// <summary>
    /// A UserControl with window-like members (Show, Close, Topmost, ShowInTaskbar), so the
    /// DesktopNotificationStack it is added to can handle it much like a window.
    /// </summary>
    internal sealed class DesktopNotificationCard : UserControl
    {
        /// <summary>
        /// Fixed at construction; every label, layout branch and action gate in the card reads from
        /// this item.
        /// </summary>
        private readonly NotificationItem item;
        /// <summary>
        /// Root vertical stack inside the rounded shell. The constructor appends the header, the
        /// body row, the action parts and, last of all, the feedback line, in that order.
        /// </summary>
        private readonly StackPanel content = new StackPanel();
        /// <summary>
        /// Stays collapsed until Feedback receives non-empty text; it shows progress and error
        /// messages below the actions.
        /// </summary>
        private readonly TextBlock feedback = new TextBlock
        {
            TextWrapping = TextWrapping.Wrap,
            FontSize = 12,
            Margin = new Thickness(0, 12, 0, 0),
            Visibility = Visibility.Collapsed
        };
        /// <summary>
        /// Created for every card but placed in the visual tree only when the reply row is built.
        /// HasDraft and BlocksNavigation read its text either way, so on cards without a reply row
        /// it normally stays empty. MaxLength caps what the user can type.
        /// </summary>
        private readonly TextBox reply = new TextBox
        {
            MinHeight = 32,
            MaxHeight = 76,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MaxLength = 3000,
            Padding = new Thickness(8, 6, 8, 6),
            FontSize = 13,
            VerticalContentAlignment = VerticalAlignment.Center
        };
        /// <summary>
        /// Holds either a single button in one implicit column or a pair laid out by Pair.
        /// SetEnabled toggles the whole grid at once.
        /// </summary>
        private readonly Grid actionGrid = new Grid
        {
            Margin = new Thickness(0, 8, 0, 0)
        };
        /// <summary>
        /// Each button stays null unless its layout branch creates it, so SetEnabled and the Qa
        /// members check for null before use.
        /// </summary>
        private Button send, read, open, answer, decline;
        private Border avatar;
        /// <summary>
        /// closed is set once by Close and checked after every await before the UI is touched. busy
        /// marks an action or open in flight. uncertain locks the card after an action of unknown
        /// outcome. opening separates an in-flight Open from an in-flight Send for
        /// BlocksNavigation.
        /// </summary>
        private bool closed, busy, uncertain, replyShown, opening;
        /// <summary>
        /// Created only for non-silent calls, when the card loads.
        /// </summary>
        private DispatcherTimer ring;
        /// <summary>
        /// Receives the action name ("reply", "read", "answer" or "decline") and the trimmed text;
        /// while it is null, Send does nothing.
        /// </summary>
        public Func<string, string, Task<NotificationActionResult>> ActionRequested;
        /// <summary>
        /// A true result means navigation happened and the card closes; false keeps the card and
        /// its draft with a message.
        /// </summary>
        public Func<Task<bool>> OpenRequested;
        internal NotificationItem Item { get { return item; } }
        internal bool IsUncertain { get { return uncertain; } }
        public event EventHandler Closed;
        private DesktopNotificationStack stack;
        /// <summary>
        /// Mirrors the hosting stack, and is false before Show has attached one.
        /// </summary>
        internal bool Topmost { get { return stack != null && stack.Topmost; } }
        internal bool ShowInTaskbar { get { return false; } }
        internal int VisibleSeconds;

        /// <summary>
        /// Palette shared by every card instance; each brush is created once when the type is
        /// initialised.
        /// </summary>
        private static readonly SolidColorBrush Ink = Brush(245, 246, 247),
            Muted = Brush(172, 180, 188),
            Gold = Brush(239, 195, 106),
            Line = Brush(68, 77, 84),
            Surface = Brush(23, 29, 34),
            Field = Brush(16, 22, 27);

        private static SolidColorBrush Brush(byte r, byte g, byte b) { return new SolidColorBrush(Color.FromRgb(r, g, b)); }
        /// <summary>
        /// Maps an icon key to path geometry. Any other key, including "chat" used by the open
        /// button, falls to the default shape. Uniform stretch scales the shape into a size-by-size
        /// square without distortion.
        /// </summary>
        private static FrameworkElement Glyph(string key, Brush color, double size = 20)
        {
            string data;
            switch (key)
            {
                case "send": data = "M2,3 L22,12 2,21 6,13 16,12 6,11 Z"; break;
                case "video": data = "M3,5 L14,5 Q16,5 16,7 L16,17 Q16,19 14,19 L3,19 Q1,19 1,17 L1,7 Q1,5 3,5 Z M17,9 L23,5 23,19 17,15 Z"; break;
                case "phone": data = "M6,1 L10,7 7,10 Q9,15 14,17 L17,14 23,18 Q24,20 21,23 Q18,26 9,18 Q1,11 1,5 Q1,2 6,1 Z"; break;
                case "decline": data = "M1,13 Q12,2 23,13 L23,18 Q23,20 20,20 L17,20 Q15,20 15,18 L15,14 Q12,12 9,14 L9,18 Q9,20 7,20 L4,20 Q1,20 1,18 Z"; break;
                case "read": data = "M2,11 L8,17 22,3 24,5 8,21 0,13 Z"; break;
                case "close": data = "M4,3 L12,11 20,3 21,4 13,12 21,20 20,21 12,13 4,21 3,20 11,12 3,4 Z"; break;
                default: data = "M12,2 C6,2 1,6 1,12 Q1,17 5,20 L4,24 10,21 Q23,22 23,12 C23,6 18,2 12,2 Z M12,4 C17,4 21,7 21,12 Q21,20 9,19 L7,20 8,18 Q3,16 3,12 C3,7 7,4 12,4 Z"; break;
            }
            return new System.Windows.Shapes.Path { Data = System.Windows.Media.Geometry.Parse(data), Fill = color, Width = size, Height = size, Stretch = System.Windows.Media.Stretch.Uniform, VerticalAlignment = VerticalAlignment.Center };
        }
        /// <summary>
        /// Builds a new template per button. TemplateBindings let the Background, BorderBrush,
        /// BorderThickness and Padding set in MakeButton flow into the border.
        /// </summary>
        private static ControlTemplate RoundedButtonTemplate()
        {
            // 10 DIP - помірний радіус, близький до Windows 11 і Telegram, але не
            // перетворює дію на pill, який компактна картка сповіщення візуально
            // конкурує з повідомленням.
            var border = new FrameworkElementFactory(typeof(Border));
            // Named so the keyboard-focus trigger below can target this element's BorderBrush.
            border.Name = "Frame";
            border.SetValue(Border.CornerRadiusProperty, new CornerRadius(10));
            border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
            border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(Control.BorderBrushProperty));
            border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(Control.BorderThicknessProperty));
            border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
            var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
            presenter.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            presenter.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            border.AppendChild(presenter);
            var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
            var hover = new Trigger { Property = IsMouseOverProperty, Value = true };
            hover.Setters.Add(new Setter(OpacityProperty, 0.84));
            template.Triggers.Add(hover);
            var focus = new Trigger { Property = IsKeyboardFocusedProperty, Value = true };
            // Overrides the template-bound border brush only on the Frame element, giving a gold
            // outline while the button has keyboard focus.
            focus.Setters.Add(new Setter(Border.BorderBrushProperty, Gold, "Frame"));
            template.Triggers.Add(focus);
            var disabled = new Trigger { Property = IsEnabledProperty, Value = false };
            disabled.Setters.Add(new Setter(OpacityProperty, 0.5));
            template.Triggers.Add(disabled);
            return template;
        }

        /// <summary>
        /// Without explicit colours the button gets a dark fill and gold text. The glyph is drawn
        /// with the same foreground as the label, so icon and text match. An empty label or icon
        /// leaves that part out.
        /// </summary>
        private Button MakeButton(string label, string icon, Action action, Brush background = null, Brush foreground = null)
        {
            var bg = background ?? Brush(31, 37, 42);
            var fg = foreground ?? Gold;
            var b = new Button
            {
                Background = bg,
                Foreground = fg,
                BorderBrush = Line,
                BorderThickness = new Thickness(1),
                Padding = new Thickness(7, 6, 7, 6),
                MinHeight = 32,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Cursor = System.Windows.Input.Cursors.Hand,
                Template = RoundedButtonTemplate()
            };
            var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            // Ordinal comparison with the literal: only an exactly empty string skips the glyph.
            if (icon != "") panel.Children.Add(Glyph(icon, fg, 16));
            // The 6 DIP left gap is added only when a glyph precedes the label, so text-only
            // buttons stay centred.
            if (label != "") panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(icon == "" ? 0 : 6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
            b.Content = panel;
            // Icon-only buttons get the send-reply name by default. The close button is one of
            // them, and the constructor then overrides its name.
            System.Windows.Automation.AutomationProperties.SetName(b, label == "" ? "Надіслати відповідь" : label);
            b.Click += (sender, e) => action();
            return b;
        }
        /// <summary>
        /// Circle showing the first text element of the trimmed name, upper-cased, so a combined
        /// character or emoji stays whole; "  olena" shows "O". The name is never blank here
        /// because the constructor replaces blank titles first. The font scales with the circle: 52
        /// gives 21.84, 44 gives 18.48.
        /// </summary>
        private Border Avatar(string name, double size)
        {
            var border = new Border
            {
                Width = size,
                Height = size,
                CornerRadius = new CornerRadius(size / 2),
                BorderBrush = Brush(139, 149, 155),
                BorderThickness = new Thickness(1.5),
                Background = Brush(53, 67, 76),
                HorizontalAlignment = HorizontalAlignment.Center,
                ClipToBounds = true
            };
            border.Child = new TextBlock
            {
                Text = StringInfo.GetNextTextElement(name.Trim()).ToUpperInvariant(),
                FontSize = size * 0.42,
                FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            return border;
        }
        /// <summary>
        /// With previews false the card hides the sender and body, shows fixed text, builds no
        /// reply row and loads no avatar.
        /// </summary>
        public DesktopNotificationCard(NotificationItem notification, bool previews)
        {
            item = notification;
            // Only Kind "call" selects the call layout; every other kind gets the message layout.
            bool isCall = item.Kind == "call";

            Width = 352;
            HorizontalAlignment = HorizontalAlignment.Stretch;
            Focusable = false;
            FontFamily = new System.Windows.Media.FontFamily("Segoe UI");
            Foreground = Ink;
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            var shell = new Border
            {
                CornerRadius = new CornerRadius(12),
                Background = new LinearGradientBrush(Brush(31, 38, 44).Color, Brush(15, 21, 26).Color, 90),
                BorderBrush = Brush(77, 87, 94),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(11)
            };
            Content = shell;
            shell.Child = content;

            var top = new DockPanel { LastChildFill = true };
            // Transparent, borderless and 28 DIP wide so it sits lightly at the right of the
            // header; clicking it runs Close directly.
            var close = MakeButton("", "close", Close, Brushes.Transparent, Muted);
            close.Width = 28; close.MinHeight = 28; close.Padding = new Thickness(5);
            close.BorderThickness = new Thickness(0);
            close.ToolTip = "Закрити сповіщення";
            System.Windows.Automation.AutomationProperties.SetName(close, "Закрити сповіщення");
            DockPanel.SetDock(close, System.Windows.Controls.Dock.Right);
            top.Children.Add(close);
            var icon = new System.Windows.Controls.Image { Width = 19, Height = 19, Margin = new Thickness(0, 0, 7, 0) };
            // If the icon file is missing or cannot be decoded, the failure is swallowed and the
            // header shows without the image.
            try { icon.Source = System.Windows.Media.Imaging.BitmapFrame.Create(new Uri(System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Sollenia.ico"))); } catch { }
            DockPanel.SetDock(icon, System.Windows.Controls.Dock.Left);
            top.Children.Add(icon);
            top.Children.Add(new TextBlock { Text = "Свої у Європі", FontSize = 12, VerticalAlignment = VerticalAlignment.Center });
            content.Children.Add(top);

            // For calls the caller's name comes from Body, while messages use Title. With previews
            // off, or when the chosen text is blank, the fixed app name is shown.
            string title = previews ? (isCall ? item.Body : item.Title) : "Свої у Європі";
            if (string.IsNullOrWhiteSpace(title)) title = "Свої у Європі";
            // An inline reply needs all three: CanReply, an id starting with "message:" under
            // ordinal comparison, and previews.
            bool withReply = item.CanReply && item.Id.StartsWith("message:", StringComparison.Ordinal) && previews;
            if (isCall)
            {
                var row = new Grid { Margin = new Thickness(0, 7, 0, 0) };
                // 62 DIP is the 52 DIP call avatar plus a 10 DIP gap before the text column.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(62) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                avatar = Avatar(title, 52);
                avatar.HorizontalAlignment = HorizontalAlignment.Left;
                row.Children.Add(avatar);
                var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(texts, 1);
                texts.Children.Add(new TextBlock { Text = title, FontSize = 16, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MaxHeight = 42 });
                var kind = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new Thickness(0, 4, 0, 0) };
                kind.Children.Add(Glyph(item.CallKind == "video" ? "video" : "phone", Gold, 15));
                kind.Children.Add(new TextBlock { Text = CallLabel, Foreground = Gold, FontSize = 12, Margin = new Thickness(6, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
                texts.Children.Add(kind);
                row.Children.Add(texts);
                content.Children.Add(row);
                // Answer and decline appear only when both are allowed. Otherwise actionGrid is
                // still added, but empty.
                if (item.CanAnswer && item.CanDecline)
                {
                    decline = MakeButton("Відхилити", "decline", delegate { Send("decline", ""); }, Brush(192, 49, 49), Ink);
                    answer = MakeButton("Прийняти", item.CallKind == "video" ? "video" : "phone", delegate { Send("answer", ""); }, Brush(48, 145, 71), Ink);
                    Pair(decline, answer);
                }
                content.Children.Add(actionGrid);
                // Has no icon and no border, so it reads as a text link under the call buttons;
                // success closes the card through Open.
                open = MakeButton("Написати повідомлення", "", async delegate
                {
                    await Open();
                }, Brushes.Transparent, Gold);
                open.BorderThickness = new Thickness(0);
                open.Padding = new Thickness(6, 3, 6, 0);
                open.MinHeight = 22;
                open.Margin = new Thickness(0, 4, 0, 0);
                content.Children.Add(open);
            }
            else
            {
                var row = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                // 54 DIP is the 44 DIP message avatar plus a 10 DIP gap.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
                row.ColumnDefinitions.Add(new ColumnDefinition());
                avatar = Avatar(title, 44);
                avatar.VerticalAlignment = VerticalAlignment.Top;
                avatar.HorizontalAlignment = HorizontalAlignment.Left;
                row.Children.Add(avatar);
                var texts = new StackPanel { Margin = new Thickness(0, 2, 0, 0) };
                Grid.SetColumn(texts, 1);
                var titleRow = new DockPanel();
                // Converted with ToLocalTime and formatted as 24-hour time; for example 14:05 UTC
                // shows as 16:05 on a UTC+2 machine.
                var time = new TextBlock
                {
                    Text = item.CreatedUtc.ToLocalTime().ToString("HH:mm"),
                    ToolTip = "Час отримання сповіщення",
                    Foreground = Muted, FontSize = 11, Margin = new Thickness(10, 4, 0, 0),
                    VerticalAlignment = VerticalAlignment.Top
                };
                // The time is docked right before the title is added, so the title fills the
                // remaining width and wraps beside it.
                DockPanel.SetDock(time, System.Windows.Controls.Dock.Right); titleRow.Children.Add(time);
                titleRow.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, MaxHeight = 40 });
                texts.Children.Add(titleRow);
                // Capped at 60 DIP with a character ellipsis, so a long body is trimmed instead of
                // growing the card.
                texts.Children.Add(new TextBlock { Text = previews ? item.Body : "Відкрийте застосунок, щоб переглянути повідомлення.", TextWrapping = TextWrapping.Wrap, FontSize = 13, MaxHeight = 60, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0, 4, 0, 0) });
                row.Children.Add(texts);
                content.Children.Add(row);
                if (withReply)
                {
                    replyShown = true;
                    reply.Background = Brushes.Transparent; reply.Foreground = Ink; reply.CaretBrush = Gold; reply.BorderThickness = new Thickness(0);
                    reply.ToolTip = "Відповісти без відкриття застосунку · Ctrl+Enter";
                    System.Windows.Automation.AutomationProperties.SetName(reply, "Відповідь на повідомлення");
                    var footer = new Grid { Margin = new Thickness(0, 8, 0, 0) };
                    footer.ColumnDefinitions.Add(new ColumnDefinition());
                    // Flexible reply box, a 10 DIP gap, then a 34 DIP column for the send button.
                    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
                    footer.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(34) });
                    var box = new Border
                    {
                        CornerRadius = new CornerRadius(10),
                        BorderBrush = Brush(95, 105, 114),
                        BorderThickness = new Thickness(1),
                        Background = Field
                    };
                    var boxGrid = new Grid();
                    box.Child = boxGrid;
                    boxGrid.Children.Add(reply);
                    // Placeholder laid over the text box in the same grid cell. It is not
                    // hit-testable, so clicks reach the box, and it starts visible because the
                    // reply is empty.
                    var hint = new TextBlock
                    {
                        Text = "Написати відповідь…",
                        Foreground = Muted,
                        IsHitTestVisible = false,
                        Margin = new Thickness(9, 7, 8, 6),
                        FontSize = 13,
                        VerticalAlignment = VerticalAlignment.Center
                    };
                    boxGrid.Children.Add(hint);
                    // Hidden as soon as any character is present, including spaces.
                    reply.TextChanged += (_, __) => hint.Visibility = reply.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                    footer.Children.Add(box);
                    // Reads reply.Text at click time; Send trims it and, if nothing remains, only
                    // refocuses the box.
                    send = MakeButton("", "send", delegate { Send("reply", reply.Text); }, Gold, Field);
                    send.Padding = new Thickness(8);
                    send.ToolTip = "Надіслати відповідь · Ctrl+Enter";
                    Grid.SetColumn(send, 2);
                    footer.Children.Add(send);
                    content.Children.Add(footer);
                    // PreviewKeyDown catches Ctrl+Enter before the AcceptsReturn box inserts a
                    // newline. Control must be the only modifier, so plain Enter still adds a line
                    // break.
                    reply.PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Return && System.Windows.Input.Keyboard.Modifiers == System.Windows.Input.ModifierKeys.Control) { e.Handled = true; Send("reply", reply.Text); } };
                }
                content.Children.Add(new Border { Background = Line, Height = 1, Margin = new Thickness(0, 8, 0, 0) });
                // The label depends on the id prefix, and the "chat" key draws Glyph's default
                // shape.
                open = MakeButton(item.Id.StartsWith("message:", StringComparison.Ordinal) ? "Відкрити чат" : "Відкрити", "chat", async delegate
                {
                    await Open();
                });
                // The read button is paired only when the reply row exists and the item allows
                // reading; otherwise open alone fills the single implicit column.
                if (withReply && item.CanRead)
                {
                    read = MakeButton("Прочитано", "read", delegate { Send("read", ""); });
                    Pair(open, read);
                }
                else actionGrid.Children.Add(open);
                content.Children.Add(actionGrid);
            }
            // Starts a background fetch that later swaps the image into whichever avatar border
            // the branch built; the initials stay until it succeeds.
            if (previews && !string.IsNullOrWhiteSpace(item.Avatar)) LoadAvatar(avatar, item.Avatar);

            feedback.Foreground = Muted;
            content.Children.Add(feedback);
            // The sound plays when the card is loaded, not when it is constructed. For calls the
            // timer fires every 4 seconds but plays only while the card is open and before
            // ExpiresUtc; the timer itself runs until Close stops it.
            Loaded += delegate
            {
                if (!item.Silent)
                {
                    System.Media.SystemSounds.Asterisk.Play();
                    if (isCall)
                    {
                        ring = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
                        ring.Tick += delegate { if (!closed && DateTime.UtcNow < item.ExpiresUtc) System.Media.SystemSounds.Asterisk.Play(); };
                        ring.Start();
                    }
                }
            };
        }
        /// <summary>
        /// "video" and "audio" get specific labels; any other CallKind, including null, gets the
        /// general incoming-call text.
        /// </summary>
        private string CallLabel { get { return item.CallKind == "video" ? "Вхідний відеодзвінок" : (item.CallKind == "audio" ? "Вхідний аудіодзвінок" : "Вхідний дзвінок"); } }
        /// <summary>
        /// Fire-and-forget. It returns without fetching when Policy.Trusted rejects the URL. The
        /// request runs on the thread pool with no redirects, 6 s timeouts, and no credentials or
        /// cookies. Any exception, including a failed decode in SetAvatar, is swallowed and the
        /// initials remain.
        /// </summary>
        private async void LoadAvatar(Border target, string url)
        {
            if (!Policy.Trusted(url)) return;
            try
            {
                byte[] bytes = await Task.Run(delegate
                {
                    var req = NativeHttps.Request(url);
                    req.AllowAutoRedirect = false; req.Timeout = 6000;
                    req.ReadWriteTimeout = 6000;
                    req.Credentials = null; req.UseDefaultCredentials = false; req.CookieContainer = null;
                    using (var response = (HttpWebResponse)req.GetResponse())
                    {
                        // Rejects non-200 replies, a declared length over 2 MiB (2 × 1024 × 1024
                        // bytes) and any content type that does not start with "image/"; a null
                        // result leaves the avatar unchanged.
                        if (response.StatusCode != HttpStatusCode.OK || response.ContentLength > 2097152 ||
                            !response.ContentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase)) return null;
                        using (var stream = response.GetResponseStream())
                        using (var memory = new MemoryStream())
                        {
                            var buffer = new byte[8192]; int count;
                            while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                            {
                                // Counts while streaming, so a body with no or an understated
                                // Content-Length is still capped: with 2,090,000 bytes buffered,
                                // another 8192 makes 2,098,192, which exceeds 2,097,152 and
                                // aborts.
                                if (memory.Length + count > 2097152) return null;
                                memory.Write(buffer, 0, count);
                            }
                            return memory.ToArray();
                        }
                    }
                });
                // The await resumes on the UI thread, and the closed check skips updating a card
                // that was dismissed during the download.
                if (!closed && bytes != null) SetAvatar(target, bytes);
            }
            catch { }
        }
        /// <summary>
        /// The image is 3 DIP smaller than the border, one 1.5 DIP border width on each side, so a
        /// 52 DIP avatar gets a 49 DIP image. Decoding width is max(160, 3 × width), so both 44 and
        /// 52 decode at 160 pixels. OnLoad reads the bytes immediately and Freeze makes the bitmap
        /// immutable.
        /// </summary>
        private void SetAvatar(Border target, byte[] bytes)
        {
            double size = target.Width - 3;
            var source = new System.Windows.Media.Imaging.BitmapImage();
            source.BeginInit(); source.CacheOption = BitmapCacheOption.OnLoad;
            source.DecodePixelWidth = (int)Math.Max(160, target.Width * 3);
            source.StreamSource = new MemoryStream(bytes); source.EndInit(); source.Freeze();
            var image = new System.Windows.Controls.Image
            {
                Source = source, Stretch = System.Windows.Media.Stretch.UniformToFill,
                Width = size, Height = size,
                Clip = new EllipseGeometry(new System.Windows.Point(size / 2, size / 2), size / 2, size / 2)
            };
            System.Windows.Media.RenderOptions.SetBitmapScalingMode(image, System.Windows.Media.BitmapScalingMode.HighQuality);
            target.Child = image;
        }

        /// <summary>
        /// Splits actionGrid into two equal columns with a 10 DIP gap; the left element stays in
        /// column 0 by default.
        /// </summary>
        private void Pair(FrameworkElement left, FrameworkElement right)
        {
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition());
            actionGrid.Children.Add(left); Grid.SetColumn(right, 2); actionGrid.Children.Add(right);
        }
        /// <summary>
        /// Re-enabling never revives send, read, answer or decline while uncertain is set; open
        /// follows the value alone, so the user can still go to the app.
        /// </summary>
        private void SetEnabled(bool value)
        {
            actionGrid.IsEnabled = value; reply.IsEnabled = value;
            if (send != null) send.IsEnabled = value && !uncertain;
            if (open != null) open.IsEnabled = value;
            if (read != null) read.IsEnabled = value && !uncertain;
            if (answer != null) answer.IsEnabled = value && !uncertain;
            if (decline != null) decline.IsEnabled = value && !uncertain;
        }
        /// <summary>
        /// Empty or null text collapses the line, so it takes no space.
        /// </summary>
        private void Feedback(string text)
        {
            feedback.Text = text;
            feedback.Visibility = string.IsNullOrEmpty(text) ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Does nothing when the card is closed, busy or has no handler. opening marks this busy
        /// period as navigation. A false result keeps the card with a message, true closes it, and
        /// an exception shows a retry message. The finally block re-enables controls unless the
        /// card closed.
        /// </summary>
        private async Task Open()
        {
            if (closed || busy || OpenRequested == null) return;
            busy = true; opening = true; SetEnabled(false);
            try
            {
                if (!await OpenRequested()) Feedback("Перехід скасовано. Сповіщення та відповідь залишилися тут.");
                else if (!closed) Close();
            }
            catch { Feedback("Не вдалося відкрити чат. Спробуйте ще раз."); }
            finally { opening = false; busy = false; if (!closed) SetEnabled(true); }
        }
        /// <summary>
        /// async void, started from click handlers. Calls are ignored while closed, busy or
        /// uncertain, and an empty reply only refocuses the box. A thrown handler exception becomes
        /// a generic error result. If the card closed during the await, nothing further touches the
        /// UI.
        /// </summary>
        private async void Send(string action, string value)
        {
            if (closed || busy || uncertain || ActionRequested == null) return;
            string clean = (value ?? "").Trim();
            if (action == "reply" && clean.Length == 0) { reply.Focus(); return; }
            busy = true; SetEnabled(false);
            Feedback(action == "reply" ? "Надсилаємо…" : "Виконуємо…");
            NotificationActionResult result;
            try { result = await ActionRequested(action, clean); }
            catch { result = new NotificationActionResult { Error = "Не вдалося виконати дію. Відкрийте застосунок." }; }
            if (closed) return;
            busy = false;
            // Success clears the draft, shows a confirmation and closes the card.
            if (result != null && result.Ok)
            {
                reply.Clear(); Feedback(action == "reply" ? "Відповідь надіслано" : "Готово"); Close();
                return;
            }
            // The handler's error text is preferred; a null result or a blank error gets the
            // generic message.
            Feedback(result != null && !string.IsNullOrWhiteSpace(result.Error) ? result.Error : "Не вдалося виконати дію. Відкрийте застосунок.");
            // An uncertain outcome makes the reply read-only and, through SetEnabled, keeps the
            // action buttons disabled from then on, so the same action cannot be sent twice.
            if (result != null && result.Uncertain) { uncertain = true; reply.IsReadOnly = true; }
            SetEnabled(true);
        }
        /// <summary>
        /// Uses the shared Standalone stack when no host is given.
        /// </summary>
        public void Show() { Show(DesktopNotificationStack.Standalone); }
        /// <summary>
        /// Ignored after Close. The host is stored before Add, so Topmost and Close can reach it.
        /// </summary>
        internal void Show(DesktopNotificationStack host) { if (closed) return; stack = host; host.Add(this); }
        /// <summary>
        /// Idempotent: the ring timer stops, the card leaves its stack and Closed is raised once,
        /// in that order.
        /// </summary>
        public void Close()
        {
            if (closed) return; closed = true;
            if (ring != null) ring.Stop(); if (stack != null) stack.Remove(this);
            if (Closed != null) Closed(this, EventArgs.Empty);
        }
        /// <summary>
        /// False until the card has been shown in a stack.
        /// </summary>
        internal bool IsExposed { get { return stack != null && stack.IsExposed(this); } }
        public bool IsClosed { get { return closed; } }
        /// <summary>
        /// True for non-blank reply text, for any in-flight operation (Open included) and for the
        /// uncertain state.
        /// </summary>
        public bool HasDraft { get { return reply.Text.Trim().Length > 0 || busy || uncertain; } }
        /// <summary>
        /// Like HasDraft, except that an in-flight Open does not count, so a card whose own Open is
        /// running does not block navigation.
        /// </summary>
        internal bool BlocksNavigation { get { return !string.IsNullOrWhiteSpace(reply.Text) || (busy && !opening) || uncertain; } }
        /// <summary>
        /// Sets the text and raises Click on send, so the same path as a user click runs. Without a
        /// reply row it only sets the text.
        /// </summary>
        internal void QaSubmit(string text) { reply.Text = text; if (send != null) send.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); }
        /// <summary>
        /// Any unrecognised action name maps to the open button; a null button is skipped.
        /// </summary>
        internal void QaClick(string action) { Button b = action == "answer" ? answer : action == "decline" ? decline : action == "read" ? read : open; if (b != null) b.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent)); }
        /// <summary>
        /// Runs the same decode-and-clip path as a downloaded avatar.
        /// </summary>
        internal void QaAvatar(byte[] bytes) { SetAvatar(avatar, bytes); }
        /// <summary>
        /// Checks what SetAvatar produced: an image decoded at 160 pixels or more, an elliptical
        /// clip and high-quality scaling.
        /// </summary>
        internal bool QaAvatarSharpAndRound
        {
            get
            {
                var view = avatar.Child as System.Windows.Controls.Image;
                var bitmap = view == null ? null : view.Source as BitmapSource;
                return bitmap != null && bitmap.PixelWidth >= 160 && view.Clip is EllipseGeometry && System.Windows.Media.RenderOptions.GetBitmapScalingMode(view) == System.Windows.Media.BitmapScalingMode.HighQuality;
            }
        }
        /// <summary>
        /// Activates the stack before focusing, so the reply box can take keyboard focus.
        /// </summary>
        internal void QaDraft(string text) { reply.Text = text; if (stack != null) stack.Activate(); reply.Focus(); }
        internal string QaDraftText { get { return reply.Text; } }
        internal bool QaBusy { get { return busy; } }
        /// <summary>
        /// True when the uncertain state has made the reply read-only and left send and read
        /// disabled while open stays enabled.
        /// </summary>
        internal bool QaUncertainSafe { get { return uncertain && reply.IsReadOnly && (send == null || !send.IsEnabled) && (read == null || !read.IsEnabled) && open.IsEnabled; } }
        internal bool QaOpenVisible { get { return open != null && open.Visibility == Visibility.Visible; } }
        internal bool QaReadVisible { get { return read != null && read.Visibility == Visibility.Visible; } }
        internal double QaAvatarSize { get { return avatar.Width; } }
        internal string QaCallLabel { get { return CallLabel; } }
        /// <summary>
        /// Calls the handler directly, without the closed, busy and uncertain checks in Send.
        /// </summary>
        internal Task<NotificationActionResult> QaAction(string action, string text) { return ActionRequested(action, text); }
        /// <summary>
        /// Joins title and body with a newline, whatever the previews setting.
        /// </summary>
        internal string QaText { get { return item.Title + "\n" + item.Body; } }
        internal bool QaReplyVisible { get { return replyShown; } }
    }
}
