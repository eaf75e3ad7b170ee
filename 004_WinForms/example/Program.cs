/*
 * Builds a 640x480 window whose fill-docked panel hosts a layout manager. Once the window is
 * shown, it places a picture-box sink's view as the local view, starts a screen source feeding
 * that sink and, if asked, arms a close timer. A frame counter is raised from the source's frame
 * event. The closing handler stops the source and prints that count with the view's bounds and
 * image size.
 */
using System;
using System.Windows.Forms;
using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.WinForms;

namespace WinFormsExample
{
    /// <summary>
    /// A window whose LayoutManager shows a local view: the screen, captured by the WinForms ScreenSource
    /// and drawn by a PictureBoxSink. Closes itself after the number of seconds given as argument, if any.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            var form = new Form { Text = "BelneLio WinForms example", ClientSize = new System.Drawing.Size(640, 480) };
            var container = new Panel { Dock = DockStyle.Fill };
            form.Controls.Add(container);

            var layoutManager = new LayoutManager(container, LayoutPreset.Facetime);
            var source = new VALMEBEX.BelneLio.WinForms.ScreenSource(5);
            var sink = new PictureBoxSink(source);
            var frames = 0;
            // Counted with Interlocked so that increments are not lost, whichever thread raises
            // the frames.
            source.OnRaiseFrame += frame => System.Threading.Interlocked.Increment(ref frames);

            form.Shown += (s, e) =>
            {
                // Placing the view and starting capture in Shown means both happen only once the
                // window exists; a start failure is written to standard error and nothing else.
                layoutManager.SetLocalView(sink.View);
                source.Start().Fail(ex => Console.Error.WriteLine("Could not start the screen source: " + ex.Message));
                if (args.Length > 0)
                {
                    // The argument is in seconds, so "3" gives a 3000 ms interval; a non-numeric
                    // argument makes int.Parse throw inside the Shown handler.
                    var timer = new Timer { Interval = int.Parse(args[0]) * 1000 };
                    timer.Tick += (ts, te) => form.Close();
                    timer.Start();
                }
            };
            form.FormClosing += (s, e) =>
            {
                // Blocks until the source has stopped, so the count and image printed below are
                // read after capture ends.
                source.Stop().WaitForResult();
                var image = sink.View.Image;
                Console.WriteLine("{0} frames shown; local view at {1}, image {2}", frames, sink.View.Bounds,
                    image == null ? "none" : image.Width + "x" + image.Height);
            };

            Application.Run(form);
        }
    }
}
