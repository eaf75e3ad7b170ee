/*
 * Captures frames from a DirectShow video input device through AForge's VideoCaptureDevice and
 * passes each one on as a frame. On start it picks the device whose moniker matches the current
 * Input, or the first device when no Input is set. It then narrows the device's capabilities to
 * those nearest the target size, and among those to the ones nearest the target frame rate. The
 * first that remains becomes both Config and the device resolution. Each captured bitmap is copied
 * into a buffer, raised, and freed. Stopping signals the device, detaches the handler and waits,
 * so it needs DoStart to have created the device.
 */
using AForge.Video;
using AForge.Video.DirectShow;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;

namespace VALMEBEX.BelneLio.AForge
{
    /// <summary>
    /// Represents a video source that captures from a camera device.
    /// </summary>
    public class CameraSource : CameraSourceBase
    {
        /// <summary>
        /// Created in DoStart and null before the first start, so both the property and DoStop
        /// depend on a start having run.
        /// </summary>
        private VideoCaptureDevice _VideoCaptureDevice;

        public VideoCaptureDevice VideoCaptureDevice
        {
            get
            {
                return _VideoCaptureDevice;
            }
        }

        /// <summary>
        /// Enumerates the video input devices and maps each one to a SourceInput keyed by its
        /// moniker string. The promise is resolved before it is returned, so the enumeration
        /// happens synchronously on the caller's thread.
        /// </summary>
        public override Future<SourceInput[]> GetInputs()
        {
            var promise = new Promise<SourceInput[]>();
            var ret = new System.Collections.Generic.List<SourceInput>();
            foreach(FilterInfo info in new FilterInfoCollection(FilterCategory.VideoInputDevice))
            {
                ret.Add(new SourceInput(info.MonikerString, info.Name));
            }

            promise.Resolve(ret.ToArray());
            return promise;
        }

        public override string Label
        {
            get { return "AForge.NET Camera Source"; }
        }

        /// <summary>
        /// Constructs an instance of CameraSource.
        /// </summary>
        public CameraSource(VideoConfig targetConfig) : base(VideoFormat.Bgr, targetConfig) { }

        /// <summary>
        /// Returns the device whose moniker equals Input.Id, or null if none matches. Only when
        /// Input is null does it fall back to the first enumerated device, and it returns null when
        /// there are no devices.
        /// </summary>
        private FilterInfo GetVideoDevice()
        {
            var devices = new FilterInfoCollection(FilterCategory.VideoInputDevice);
            if(devices != null)
            {
                var input = Input;
                if(input != null)
                {
                    var idx = 0;
                    foreach(FilterInfo device in devices)
                    {
                        if(device.MonikerString == input.Id)
                        {
                            return device;
                        }
                        idx++;
                    }
                }
                else if(devices.Count > 0)
                {
                    return devices[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Keeps every capability tied for the smallest size distance to the target, in their
        /// original order; an empty list gives an empty result. The first item seeds bestDistance,
        /// since -1 means no score yet. For example, scores 5, 2, 2 keep the last two entries, and
        /// scores 2, 5 keep only the first.
        /// </summary>
        private List<VideoCapabilities> PareBySize(List<VideoCapabilities> vcs)
        {
            var results = new List<VideoCapabilities>();
            int bestDistance = -1;
            foreach(var vc in vcs)
            {
                if(bestDistance < 0)
                {
                    results.Add(vc);
                    bestDistance = GetSizeDistance(vc.FrameSize.Width, vc.FrameSize.Height, TargetConfig.Width, TargetConfig.Height);
                }
                else
                {
                    var score = GetSizeDistance(vc.FrameSize.Width, vc.FrameSize.Height, TargetConfig.Width, TargetConfig.Height);
                    if (score == bestDistance)
                    {
                        results.Add(vc);
                    }
                    else if (score < bestDistance)
                    {
                        // A strictly better score discards every entry kept so far.
                        results = new List<VideoCapabilities>();
                        results.Add(vc);
                        bestDistance = score;
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// Uses the same selection as PareBySize, but scores AverageFrameRate against
        /// TargetConfig.FrameRate. DoStart runs it second, so frame rate only breaks ties among the
        /// best-sized profiles.
        /// </summary>
        private List<VideoCapabilities> PareByFrameRate(List<VideoCapabilities> vcs)
        {
            var results = new List<VideoCapabilities>();
            double bestDistance = -1;
            foreach (var vc in vcs)
            {
                if (bestDistance < 0)
                {
                    results.Add(vc);
                    bestDistance = GetFrameRateDistance(vc.AverageFrameRate, TargetConfig.FrameRate);
                }
                else
                {
                    var score = GetFrameRateDistance(vc.AverageFrameRate, TargetConfig.FrameRate);
                    if (score == bestDistance)
                    {
                        results.Add(vc);
                    }
                    else if (score < bestDistance)
                    {
                        results = new List<VideoCapabilities>();
                        results.Add(vc);
                        bestDistance = score;
                    }
                }
            }
            return results;
        }

        /// <summary>
        /// The work runs inside WrapAsync, and the exception for a missing device is thrown from
        /// inside the wrapped action.
        /// </summary>
        protected override Future<object> DoStart()
        {
            return Promise<object>.WrapAsync(() =>
            {
                var videoDevice = GetVideoDevice();
                if (videoDevice == null) {
                    throw new Exception("No devices found!");
                }
                else
                {
                    _VideoCaptureDevice = new VideoCaptureDevice(videoDevice.MonikerString);

                    var videoCapabilities = new List<VideoCapabilities>(_VideoCaptureDevice.VideoCapabilities);
                    // If the device reports no capabilities, Config and VideoResolution are not
                    // set here and the device starts without a chosen profile.
                    if (videoCapabilities.Count > 0)
                    {
                        videoCapabilities = PareBySize(videoCapabilities);
                        videoCapabilities = PareByFrameRate(videoCapabilities);
                        if (Log.IsDebugEnabled)
                        {
                            Log.Debug(string.Format("Found {0} matching video profile(s).", videoCapabilities.Count.ToString()));
                        }

                        // Each pare keeps at least its first input, so this check holds whenever a
                        // non-empty list was pared.
                        if (videoCapabilities.Count > 0)
                        {
                            var v = videoCapabilities[0];
                            if (Log.IsDebugEnabled)
                            {
                                Log.Debug(string.Format("Using ({0} x {1}, {2} fps) video profile.", v.FrameSize.Width.ToString(), v.FrameSize.Height.ToString(), v.AverageFrameRate.ToString()));
                            }
                            // Config records the profile actually chosen, which can differ from
                            // TargetConfig when no exact match exists.
                            Config = new VideoConfig(v.FrameSize.Width, v.FrameSize.Height, v.AverageFrameRate);
                            _VideoCaptureDevice.VideoResolution = v;
                        }
                    }

                    // Input is overwritten with the chosen device, so a later start finds that
                    // same device by moniker instead of falling back to the first one.
                    Input = new SourceInput(videoDevice.MonikerString, videoDevice.Name);

                    // The handler is attached before Start so that no early frame is missed.
                    _VideoCaptureDevice.NewFrame += VideoCaptureDevice_NewFrame;
                    _VideoCaptureDevice.Start();
                }
            });
        }

        /// <summary>
        /// Runs on the capture thread, and raises that thread's priority on the first frame it
        /// sees.
        /// </summary>
        private void VideoCaptureDevice_NewFrame(object sender, NewFrameEventArgs e)
        {
            if (Thread.CurrentThread.Priority != ThreadPriority.AboveNormal)
            {
                Thread.CurrentThread.Priority = ThreadPriority.AboveNormal;
            }

            // The buffer is freed in finally even if RaiseFrame throws. Exceptions are logged
            // rather than allowed to reach the capture thread.
            var buffer = ImageUtility.BitmapToBuffer(e.Frame);
            try
            {
                RaiseFrame(new VideoFrame(buffer));
            }
            catch (Exception exception)
            {
                Log.Error("AForge.NET camera source could not raise video frame.", exception);
            }
            finally
            {
                buffer.Free();
            }
        }

        /// <summary>
        /// The device is signalled first, then the handler is detached, then the call waits for the
        /// capture thread to finish.
        /// </summary>
        protected override Future<object> DoStop()
        {
            return Promise<object>.WrapAsync(
                () =>
                {
                    _VideoCaptureDevice.SignalToStop();
                    _VideoCaptureDevice.NewFrame -= VideoCaptureDevice_NewFrame;
                    _VideoCaptureDevice.WaitForStop();
                });
        }
    }
}
