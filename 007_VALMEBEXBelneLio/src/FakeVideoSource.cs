namespace VALMEBEX.BelneLio
{
    using System;

    /// <summary>
    /// Generates a single-color video source for two-way testing.
    /// </summary>
    public class FakeVideoSource : CameraSourceBase
    {
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(FakeVideoSource));
        private ManagedTimer _Timer;
        private double _Hue;
        private double _Saturation;
        private double _Brightness;

        /// <summary>
        /// The label.
        /// </summary>
        public override string Label
        {
            get
            {
                return "Fake Video Source";
            }
        }

        /// <summary>
        /// Constructs an instance-based fake video source.
        /// </summary>
        /// <param name="config">The config.</param>
        public FakeVideoSource(VideoConfig config) : this(config, VideoFormat.Bgr)
        { }

        /// <summary>
        /// Constructs an instance-based fake video source.
        /// </summary>
        /// <param name="config">The config.</param>
        /// <param name="format">The format.</param>
        public FakeVideoSource(VideoConfig config, VideoFormat format) : base(format, config)
        { }

        /// <summary>
        /// Starts the video source. Override DoStart().
        /// </summary>
        /// <returns></returns>
        protected override Future<object> DoStart()
        {
            var promise = new Promise<object>();

            try
            {
                _Hue = 0;
                _Saturation = 1;
                _Brightness = 1;
                Config = TargetConfig;

                _Timer = new ManagedTimer((int)(1000 / Config.FrameRate), RaiseData);
                _Timer.Start();

                promise.Resolve(null);
            }
            catch (Exception ex)
            {
                promise.Reject(ex);
            }

            return promise;
        }

        /// <summary>
        /// Stops the video source. Override DoStop().
        /// </summary>
        /// <returns></returns>
        protected override Future<object> DoStop()
        {
            return _Timer.StopAsync();
        }

        private void RaiseData()
        {
            var config = Config;
            var format = OutputFormat;
            var bufferLength = VideoBuffer.GetMinimumBufferLength(config.Width, config.Height, format.Name);
            DataBuffer dataBuffer = _DataBufferPool.Take(bufferLength);

            try
            {
                var color = Color.FromHsb(_Hue, _Saturation, _Brightness);
                _Hue += 0.005;
                if (_Hue >= 1)
                {
                    _Hue = 0;
                }

                var buffer = VideoBuffer.CreateCustom(config.Width, config.Height, color.R, color.G, color.B, format.Name, dataBuffer);
                RaiseFrame(new VideoFrame(buffer));
            }
            catch (Exception ex)
            {
                Log.Error("Could not raise frame.", ex);
            }
            finally
            {
                dataBuffer.Free();
            }
        }
    }
}
