/*
 * Exercises the video sources in the AForge namespace: each test starts a source, waits for its
 * first frame and checks that frame's size, and two tests check that a bad input makes Start fail.
 * FirstFrameSize is the shared helper. It subscribes before starting and stops the source in a
 * finally block, so a failed wait never leaves capture running. The MJPEG test serves its own
 * multipart stream from a loopback TCP listener on a background thread.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using VALMEBEX.BelneLio.AForge;
using Xunit;

namespace VALMEBEX.BelneLio.Tests
{
    public class AForgeTests
    {
        // Waits (bounded) for the first frame the source raises and returns its buffer's size.
        private static int[] FirstFrameSize(VideoSource source)
        {
            // Width and height are copied out of the handler through an array the lambda can write
            // to; the IsSet check keeps only the first frame, and later frames are ignored.
            var size = new int[2];
            var raised = new ManualResetEventSlim();
            // The handler is attached before Start, so a frame raised right after starting is not
            // missed.
            source.OnRaiseFrame += frame =>
            {
                if (!raised.IsSet)
                {
                    size[0] = frame.LastBuffer.Width;
                    size[1] = frame.LastBuffer.Height;
                    raised.Set();
                }
            };
            source.Start().WaitForResult();
            try
            {
                // Waits at most 10 s; Stop still runs in the finally block if this assertion
                // fails.
                Assert.True(raised.Wait(10000), "no frame raised");
            }
            finally
            {
                source.Stop().WaitForResult();
            }
            return size;
        }

        [Fact]
        public void MotionJpegSourceRaisesFramesFromAnMjpegServer()
        {
            byte[] jpeg;
            // Encodes a blank 64x48 bitmap to JPEG once; every part the server sends reuses these
            // bytes, so the first decoded frame must be 64x48.
            using (var bitmap = new System.Drawing.Bitmap(64, 48))
            using (var stream = new MemoryStream())
            {
                bitmap.Save(stream, ImageFormat.Jpeg);
                jpeg = stream.ToArray();
            }

            // Port 0 lets the OS pick a free port, which is read back from LocalEndpoint when the
            // URL is built.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var server = new Thread(() =>
            {
                try
                {
                    // Serves connections one after another. Each reads and ignores one request
                    // chunk, sends a multipart/x-mixed-replace header, then sends 100 JPEG parts
                    // about 20 ms apart.
                    while (true)
                    {
                        using (var client = listener.AcceptTcpClient())
                        using (var stream = client.GetStream())
                        {
                            var request = new byte[4096];
                            stream.Read(request, 0, request.Length);
                            var header = Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Type: multipart/x-mixed-replace; boundary=frame\r\n\r\n");
                            stream.Write(header, 0, header.Length);
                            for (var i = 0; i < 100; i++)
                            {
                                var part = Encoding.ASCII.GetBytes("--frame\r\nContent-Type: image/jpeg\r\nContent-Length: " + jpeg.Length + "\r\n\r\n");
                                stream.Write(part, 0, part.Length);
                                stream.Write(jpeg, 0, jpeg.Length);
                                // The CRLF after each image ends the part before the next boundary
                                // line.
                                stream.Write(new byte[] { 13, 10 }, 0, 2);
                                Thread.Sleep(20);
                            }
                        }
                    }
                }
                catch (Exception)
                {
                    // listener stopped or client gone
                }
            });
            // Runs as a background thread so the blocked AcceptTcpClient cannot keep the process
            // alive; listener.Stop in the finally block makes Accept throw, and the catch ends the
            // loop.
            server.IsBackground = true;
            server.Start();
            try
            {
                var url = "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/video.mjpg";
                Assert.Equal(new[] { 64, 48 }, FirstFrameSize(new MotionJpegSource(url)));

                // A string that is not a URL must make Start fail, which shows up through
                // WaitForResult.
                Assert.ThrowsAny<Exception>(() => new MotionJpegSource("not a url").Start().WaitForResult());
            }
            finally
            {
                listener.Stop();
            }
        }

        [Fact]
        public void ScreenSourceRaisesFramesOfTheScreen()
        {
            // The capture rectangle covers the whole primary screen, so the frames must match its
            // bounds.
            var screen = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            var source = new ScreenSource(new Rectangle(0, 0, screen.Width, screen.Height), 10);
            Assert.Equal(new[] { screen.Width, screen.Height }, FirstFrameSize(source));
        }

        [Fact]
        public void CameraSourceChoosesTheNearestCapabilityAndRaisesFrames()
        {
            // the stand-in camera offers 320x240@30, 640x480@15, 640x480@30 and 1280x720@30
            var source = new CameraSource(new VideoConfig(600, 460, 25));
            // 600x460@25 is not one of the offered modes; the source settles on 640x480 at 30 fps,
            // and source.Config then reports the chosen rate rather than the requested 25.
            source.Input = source.GetInputs().WaitForResult()[0];
            Assert.Equal(new[] { 640, 480 }, FirstFrameSize(source));
            Assert.Equal(30, source.Config.FrameRate);

            // An input whose device id names no camera must make Start fail.
            var missing = new CameraSource(new VideoConfig(640, 480, 30)) { Input = new SourceInput("@device:none", "No camera") };
            Assert.ThrowsAny<Exception>(() => missing.Start().WaitForResult());
        }
    }
}
