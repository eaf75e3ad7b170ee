/*
 * Camera-style video source fed with caller-supplied frames. DoStart creates a VideoCapturer and
 * subscribes a handler that wraps each byte array in a VideoBuffer, using that call's width and
 * height, and raises it as a VideoFrame. ConsumeVideoFrame pushes frames in. No timestamp is set
 * on these frames, and start and stop resolve immediately.
 */
using System;
using VALMEBEX.BelneLio;


namespace LSWrapperLibrary
{
    public class FMVideoSource : VALMEBEX.BelneLio.CameraSourceBase
    {
        VALMEBEX.BelneLio.VideoConfig _config;

        /// <summary>
        /// The base is given the Bgr format, so buffers passed to ConsumeVideoFrame must use that
        /// layout for the stated width and height.
        /// </summary>
        public FMVideoSource(VALMEBEX.BelneLio.VideoConfig config):base(VALMEBEX.BelneLio.VideoFormat.Bgr, config)
        {
            _config = config;
            Config = config;
        }
        public override string Label
        {
            get
            {
                return "FMVideoSource";
            }
        }
        VideoCapturer _Capture = null;

        public event Action<int,string> m_logCallBack;
        protected override VALMEBEX.BelneLio.Future<object> DoStart()
        {
            var result = new VALMEBEX.BelneLio.Promise<object>();

            _Capture = new VideoCapturer();
            _Capture.StartCapturer();
            _Capture.VideoDataAvailable += delegate (object sender, VideoAvailableEventArgs e)
                {
                    var b = VALMEBEX.BelneLio.DataBuffer.Wrap(e.data);
                    var vb = new VALMEBEX.BelneLio.VideoBuffer(e.width, e.height, b, OutputFormat);
                    var vf = new VALMEBEX.BelneLio.VideoFrame(vb);
                    RaiseFrame(vf);
                };
            result.Resolve(null);

            return result;
        }

        protected override VALMEBEX.BelneLio.Future<object> DoStop()
        {
            var result = new VALMEBEX.BelneLio.Promise<object>();

            _Capture.Destroy();
            _Capture = null;

            result.Resolve(null);

            return result;
        }

        public void ConsumeVideoFrame(byte[] buffer, int width,int height)
        {
            // Throws when called before DoStart or after DoStop, because _Capture is null then.
            _Capture.ConsumeVideoData(buffer, width, height);
        }

        public void setLoggerHandler(Action<int, string> callback)
        {
            m_logCallBack = callback;
        }
    }
}
