/*
 * Runs a scripted smoke check of desktop notification cards, storing named boolean results in the
 * caller's checks dictionary and writing 144 dpi PNG snapshots into the given directory. A message
 * card is driven through a reply submit, an open click and a read click. Audio and video call
 * cards are then each shown three times, once for each of the answer, decline and open buttons. A
 * card built with false as its second argument is then checked for hidden reply controls. Host
 * objects supply the card callbacks and count calls, and short delays after each show or click let
 * the card react before results are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace Sollenia.SharedUi
{
    internal sealed partial class BrowserWindow : Window
    {
        private static async Task SmokeAsync(Dictionary<string, object> checks, string directory)
        {
            ReplyQaHost state = new ReplyQaHost();
            NotificationItem message = new NotificationItem { Kind = "message", Id = "message:800", Title = "Олена", Body = "Привіт! Ти вже вдома? 😊", CanReply = true, CanRead = true, Silent = true };
            // Counters start at zero because later checks compare exact totals.
            state.opened = 0;
            state.actions = 0;
            state.action = "";
            DesktopNotificationCard messageCard = new DesktopNotificationCard(message, true);
            messageCard.OpenRequested = new Func<Task<bool>>(state.Open);
            messageCard.ActionRequested = new Func<string, string, Task<NotificationActionResult>>(state.Act);
            messageCard.Show();
            await Task.Delay(80);
            messageCard.QaSubmit("Так, уже вдома");
            await Task.Delay(40);
            messageCard.QaClick("open");
            await Task.Delay(40);
            // Expects exactly one open callback and one action (the submitted reply), with the
            // draft kept and the card still open.
            checks["cancelledOpenKeepsDraftAndNotification"] = state.opened == 1 && state.actions == 1 && messageCard.HasDraft && !messageCard.IsClosed;
            SaveCard(messageCard, System.IO.Path.Combine(directory, "message-panel-144dpi.png"), 144);
            // The action handler is swapped before the read click, and the action counter carries
            // on from 1, so this check needs 2.
            messageCard.ActionRequested = new Func<string, string, Task<NotificationActionResult>>(state.Actionable);
            messageCard.QaClick("read");
            await Task.Delay(40);
            checks["readButtonInvokesOnlyReadAndClosesAfterAck"] = state.actions == 2 && state.action == "read" && messageCard.IsClosed;

            foreach (string callKind in new[] { "audio", "video" })
            {
                NotificationItem call = new NotificationItem
                {
                    Kind = "call",
                    CallKind = callKind,
                    Id = "call:3123456789abcdef0123456789abcdef",
                    Title = "Вхідний дзвінок",
                    Body = callKind == "audio" ? "Андрій" : "Олена",
                    CanAnswer = true,
                    CanDecline = true,
                    Silent = true
                };
                foreach (string action in new[] { "answer", "decline", "open" })
                {
                    // Each button gets a fresh probe so its counts start at zero; the probe also
                    // holds a reference to the message host.
                    CallReplyQaHost probe = new CallReplyQaHost { message = state, calls = 0, opens = 0, actual = "" };
                    DesktopNotificationCard callCard = new DesktopNotificationCard(call, true);
                    callCard.ActionRequested = new Func<string, string, Task<NotificationActionResult>>(probe.Act);
                    callCard.OpenRequested = new Func<Task<bool>>(probe.Open);
                    callCard.Show();
                    await Task.Delay(50);
                    if (action == "answer")
                    {
                        // One snapshot per call kind, taken before the avatar is replaced and the
                        // first button is clicked.
                        SaveCard(callCard, System.IO.Path.Combine(directory, callKind + "-call-144dpi.png"), 144);
                        // Builds a 1024 by 1024 gold square with a centred blue circle of radius
                        // 380 and encodes it as PNG bytes to feed the card's avatar decoding.
                        DrawingVisual visual = new DrawingVisual();
                        using (DrawingContext dc = visual.RenderOpen())
                        {
                            dc.DrawRectangle(System.Windows.Media.Brushes.Gold, null, new Rect(0, 0, 1024, 1024));
                            dc.DrawEllipse(System.Windows.Media.Brushes.RoyalBlue, null, new Point(512, 512), 380, 380);
                        }
                        RenderTargetBitmap bitmap = new RenderTargetBitmap(1024, 1024, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
                        bitmap.Render(visual);
                        PngBitmapEncoder encoder = new PngBitmapEncoder();
                        encoder.Frames.Add(BitmapFrame.Create(bitmap));
                        using (MemoryStream stream = new MemoryStream())
                        {
                            encoder.Save(stream);
                            callCard.QaAvatar(stream.ToArray());
                        }
                        checks[callKind + "_avatarSharpCircularDecode"] = callCard.QaAvatarSharpAndRound;
                    }
                    callCard.QaClick(action);
                    await Task.Delay(40);
                    // Open must reach only OpenRequested, while answer and decline must reach
                    // ActionRequested once with the matching name; every case also requires the
                    // card to have closed.
                    checks[callKind + "_" + action + "_realButtonWiring"] = callCard.IsClosed && (action == "open" ? probe.opens == 1 && probe.calls == 0 : probe.opens == 0 && probe.calls == 1 && probe.actual == action);
                    // Closes any card still open, so a failed check leaves no window behind.
                    if (!callCard.IsClosed)
                    {
                        callCard.Close();
                    }
                }
            }

            // Reuses the same message item, but with false as the second argument.
            DesktopNotificationCard privateCard = new DesktopNotificationCard(message, false);
            privateCard.Show();
            await Task.Delay(40);
            checks["privatePreviewKeepsQuickReplyHidden"] = !privateCard.QaReplyVisible && !privateCard.QaReadVisible;
            privateCard.Close();
        }
    }
}
