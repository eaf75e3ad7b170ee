/*
 * Tests PictureBoxSink, ScreenSource and LayoutManager against real WinForms controls. The Window
 * helper runs a form on a separate STA thread with its own message loop. Test code on the xUnit
 * thread reaches controls only through Invoke. WaitUntil polls because the sink and the layout
 * manager update controls asynchronously. Screen capture is checked through FirstFrame, which
 * records the size and first pixel of the first raised frame.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using VALMEBEX.BelneLio.WinForms;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class WinFormsTests
    {
        // A shown window whose message loop runs on its own thread, as an app's UI thread.
        private class Window : IDisposable
        {
            /// <summary>
            /// Assigned on the window thread. It is safe to read once the constructor returns,
            /// because the constructor waits for Shown.
            /// </summary>
            public Form Form;
            private Thread _Thread;

            public Window()
            {
                // The constructor blocks until Shown fires, so the form has a handle before any
                // test calls Form.Invoke.
                var shown = new ManualResetEventSlim();
                _Thread = new Thread(() =>
                {
                    Form = new Form { ClientSize = new System.Drawing.Size(400, 300) };
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                });
                // WinForms needs a single-threaded apartment for its UI thread.
                _Thread.SetApartmentState(ApartmentState.STA);
                // A background thread cannot keep the test process alive if the message loop never
                // exits.
                _Thread.IsBackground = true;
                _Thread.Start();
                Assert.True(shown.Wait(10000), "window not shown");
            }

            /// <summary>
            /// Runs func on the UI thread, blocks until it returns, and casts the boxed result back
            /// to T.
            /// </summary>
            public T Invoke<T>(Func<T> func)
            {
                return (T)Form.Invoke(func);
            }

            // Polls (bounded) on the UI thread until the condition holds.
            public void WaitUntil(Func<bool> condition)
            {
                // Up to 100 polls 50 ms apart, about 5 seconds. If the condition still fails, the
                // final assertion reports it.
                for (var i = 0; i < 100 && !Invoke(condition); i++)
                {
                    Thread.Sleep(50);
                }
                // Mono replays queued window moves afterwards, so let them settle before the last look
                Thread.Sleep(200);
                Assert.True(Invoke(condition), "condition not met in time");
            }

            /// <summary>
            /// Close is posted to the UI thread, which ends Application.Run. The join is bounded so
            /// a stuck loop cannot hang disposal.
            /// </summary>
            public void Dispose()
            {
                Form.BeginInvoke((Action)Form.Close);
                _Thread.Join(5000);
            }
        }

        [Fact]
        public void PictureBoxSinkPutsFramePixelsIntoItsControlMirroredWhenAsked()
        {
            using (var window = new Window())
            {
                var view = window.Invoke(() =>
                {
                    var control = new PictureBoxControl();
                    window.Form.Controls.Add(control);
                    return control;
                });
                var sink = new PictureBoxSink(view);

                // 2x2 pixels, BGR: left (B 0x10, G 0x20, R 0x30), right (0x40, 0x50, 0x60)
                Func<VideoFrame> frame = () => new VideoFrame(new VideoBuffer(2, 2, DataBuffer.Wrap(new byte[]
                    { 0x10, 0x20, 0x30, 0x40, 0x50, 0x60, 0x10, 0x20, 0x30, 0x40, 0x50, 0x60 }), VideoFormat.Bgr));
                // Reads column x of row 0 from the control's current bitmap on the UI thread.
                Func<int, System.Drawing.Color> pixel = x => window.Invoke(() => ((Bitmap)view.Image).GetPixel(x, 0));

                sink.ProcessFrame(frame());
                window.WaitUntil(() => view.Image != null);
                // The first image is kept so the mirrored frame can be detected as a different
                // image object.
                var first = view.Image;
                // The BGR bytes 0x10, 0x20, 0x30 must come out as R 0x30, G 0x20, B 0x10.
                Assert.Equal(System.Drawing.Color.FromArgb(0x30, 0x20, 0x10).ToArgb(), pixel(0).ToArgb());
                Assert.Equal(System.Drawing.Color.FromArgb(0x60, 0x50, 0x40).ToArgb(), pixel(1).ToArgb());

                sink.ViewMirror = true;
                sink.ProcessFrame(frame());
                // Waits for a new image rather than a non-null one, because the first image is
                // still shown.
                window.WaitUntil(() => view.Image != first);
                // Mirroring swaps the two columns, so the right pixel's colour now appears at x =
                // 0.
                Assert.Equal(System.Drawing.Color.FromArgb(0x60, 0x50, 0x40).ToArgb(), pixel(0).ToArgb());
                Assert.Equal(System.Drawing.Color.FromArgb(0x30, 0x20, 0x10).ToArgb(), pixel(1).ToArgb());
            }
        }

        [Fact]
        public void ScreenSourceRaisesFramesOfTheScreen()
        {
            var screen = Screen.PrimaryScreen.Bounds;
            byte[] pixel;
            // Clearing the low bit rounds each dimension down to even; for example, a width of
            // 1367 becomes 1366, while 1920 is unchanged.
            Assert.Equal(new[] { screen.Width & ~1, screen.Height & ~1 }, FirstFrame(new WinForms.ScreenSource(10), out pixel));

            // a region over a red window: odd sizes are cut to even ones, and the frame shows the window
            using (var window = new Window())
            {
                window.Invoke(() =>
                {
                    window.Form.TopMost = true;
                    window.Form.Location = new System.Drawing.Point(200, 200);
                    window.Form.BackColor = System.Drawing.Color.Red;
                    window.Form.Refresh();
                    return 0;
                });
                // The region 101x51 is cut to 100x50. It starts at (250, 260), which lies over the
                // red form placed at (200, 200).
                Assert.Equal(new[] { 100, 50 }, FirstFrame(new WinForms.ScreenSource(new Rectangle(250, 260, 101, 51), 10), out pixel));
                // [0, 0, 255] in BGR order is pure red.
                Assert.Equal(new byte[] { 0, 0, 255 }, pixel);
            }
        }

        // Starts the source, waits (bounded) for its first frame, stops it; returns the frame's size and first BGR pixel.
        private static int[] FirstFrame(WinForms.ScreenSource source, out byte[] pixel)
        {
            var size = new int[2];
            var first = new byte[3];
            var raised = new ManualResetEventSlim();
            // Only the first frame is recorded; the IsSet check ignores later frames.
            source.OnRaiseFrame += f =>
            {
                if (!raised.IsSet)
                {
                    var buffer = f.LastBuffer;
                    size[0] = buffer.Width;
                    size[1] = buffer.Height;
                    // Copies from the buffer's Index offset, because the frame data may not start
                    // at position 0 of the array.
                    Array.Copy(buffer.DataBuffer.Data, buffer.DataBuffer.Index, first, 0, 3);
                    raised.Set();
                }
            };
            // Stop runs in finally, so capture ends even when no frame arrives in time.
            source.Start().WaitForResult();
            try
            {
                Assert.True(raised.Wait(10000), "no frame raised");
            }
            finally
            {
                source.Stop().WaitForResult();
            }
            pixel = first;
            return size;
        }

        [Fact]
        public void LayoutManagerPlacesLocalAndRemoteViewsWherePresetSays()
        {
            using (var window = new Window())
            {
                var container = window.Invoke(() =>
                {
                    var panel = new Panel { Bounds = new System.Drawing.Rectangle(0, 0, 400, 300) };
                    window.Form.Controls.Add(panel);
                    return panel;
                });
                // Views are added from the test thread. WaitUntil below waits for the container to
                // show all three controls before bounds are compared.
                var manager = new LayoutManager(container, LayoutPreset.Facetime);
                var local = new PictureBoxControl();
                var remote1 = new PictureBoxControl();
                var remote2 = new PictureBoxControl();
                manager.SetLocalView(local);
                manager.AddRemoteView("remote1", remote1);
                manager.AddRemoteView("remote2", remote2);
                window.WaitUntil(() => container.Controls.Count == 3);

                // The expected frames come from the preset's own calculation, with the same
                // 400x300 size, a local view present and two remote views.
                var expected = LayoutPreset.Facetime.CalculateLayout(400, 300, true, 2, LayoutOrigin.TopLeft, null, null);
                Func<LayoutFrame, System.Drawing.Rectangle> bounds = f => new System.Drawing.Rectangle(f.X, f.Y, f.Width, f.Height);
                // Facetime: the local view floats at the bottom right, a quarter of the size, 10 pixels in
                Assert.Equal(new System.Drawing.Rectangle(290, 215, 100, 75), bounds(expected.LocalFrame));
                Assert.Equal(bounds(expected.LocalFrame), window.Invoke(() => local.Bounds));
                Assert.Equal(bounds(expected.RemoteFrames[0]), window.Invoke(() => remote1.Bounds));
                Assert.Equal(bounds(expected.RemoteFrames[1]), window.Invoke(() => remote2.Bounds));
                // The two remote views must get separate frames, not share one.
                Assert.NotEqual(window.Invoke(() => remote1.Bounds), window.Invoke(() => remote2.Bounds));

                // with one remote view left, it takes the place of the only remote
                manager.RemoveRemoteView("remote1");
                window.WaitUntil(() => container.Controls.Count == 2);
                // Recalculated for one remote view, so remote2 is checked against the
                // single-remote layout.
                expected = LayoutPreset.Facetime.CalculateLayout(400, 300, true, 1, LayoutOrigin.TopLeft, null, null);
                Assert.False(window.Invoke(() => container.Controls.Contains(remote1)));
                Assert.Equal(bounds(expected.RemoteFrames[0]), window.Invoke(() => remote2.Bounds));
            }
        }
    }
}
