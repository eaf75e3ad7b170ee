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
            public Form Form;
            private Thread _Thread;

            public Window()
            {
                var shown = new ManualResetEventSlim();
                _Thread = new Thread(() =>
                {
                    Form = new Form { ClientSize = new System.Drawing.Size(400, 300) };
                    Form.Shown += (s, e) => shown.Set();
                    Application.Run(Form);
                });
                _Thread.SetApartmentState(ApartmentState.STA);
                _Thread.IsBackground = true;
                _Thread.Start();
                Assert.True(shown.Wait(10000), "window not shown");
            }

            public T Invoke<T>(Func<T> func)
            {
                return (T)Form.Invoke(func);
            }

            // Polls (bounded) on the UI thread until the condition holds.
            public void WaitUntil(Func<bool> condition)
            {
                for (var i = 0; i < 100 && !Invoke(condition); i++)
                {
                    Thread.Sleep(50);
                }
                Assert.True(Invoke(condition), "condition not met in time");
            }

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
                Func<int, System.Drawing.Color> pixel = x => window.Invoke(() => ((Bitmap)view.Image).GetPixel(x, 0));

                sink.ProcessFrame(frame());
                window.WaitUntil(() => view.Image != null);
                var first = view.Image;
                Assert.Equal(System.Drawing.Color.FromArgb(0x30, 0x20, 0x10).ToArgb(), pixel(0).ToArgb());
                Assert.Equal(System.Drawing.Color.FromArgb(0x60, 0x50, 0x40).ToArgb(), pixel(1).ToArgb());

                sink.ViewMirror = true;
                sink.ProcessFrame(frame());
                window.WaitUntil(() => view.Image != first);
                Assert.Equal(System.Drawing.Color.FromArgb(0x60, 0x50, 0x40).ToArgb(), pixel(0).ToArgb());
                Assert.Equal(System.Drawing.Color.FromArgb(0x30, 0x20, 0x10).ToArgb(), pixel(1).ToArgb());
            }
        }

        [Fact]
        public void ScreenSourceRaisesFramesTheSizeOfTheScreen()
        {
            var screen = Screen.PrimaryScreen.Bounds;
            var source = new WinForms.ScreenSource(10);
            var size = new int[2];
            var raised = new ManualResetEventSlim();
            source.OnRaiseFrame += f =>
            {
                size[0] = f.LastBuffer.Width;
                size[1] = f.LastBuffer.Height;
                raised.Set();
            };
            source.Start().WaitForResult();
            try
            {
                Assert.True(raised.Wait(10000), "no frame raised");
            }
            finally
            {
                source.Stop().WaitForResult();
            }
            // frame sizes are even
            Assert.Equal(new[] { screen.Width & ~1, screen.Height & ~1 }, size);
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
                var manager = new LayoutManager(container, LayoutPreset.Facetime);
                var local = new PictureBoxControl();
                var remote1 = new PictureBoxControl();
                var remote2 = new PictureBoxControl();
                manager.SetLocalView(local);
                manager.AddRemoteView("remote1", remote1);
                manager.AddRemoteView("remote2", remote2);
                window.WaitUntil(() => container.Controls.Count == 3);

                var expected = LayoutPreset.Facetime.CalculateLayout(400, 300, true, 2, LayoutOrigin.TopLeft, null, null);
                Func<LayoutFrame, System.Drawing.Rectangle> bounds = f => new System.Drawing.Rectangle(f.X, f.Y, f.Width, f.Height);
                // Facetime: the local view floats at the bottom right, a quarter of the size, 10 pixels in
                Assert.Equal(new System.Drawing.Rectangle(290, 215, 100, 75), bounds(expected.LocalFrame));
                Assert.Equal(bounds(expected.LocalFrame), window.Invoke(() => local.Bounds));
                Assert.Equal(bounds(expected.RemoteFrames[0]), window.Invoke(() => remote1.Bounds));
                Assert.Equal(bounds(expected.RemoteFrames[1]), window.Invoke(() => remote2.Bounds));
                Assert.NotEqual(window.Invoke(() => remote1.Bounds), window.Invoke(() => remote2.Bounds));
            }
        }
    }
}
