/*
 * Opus encoding stage that encodes each PCM frame with a native encoder and raises the frame with
 * the encoded buffer added. The native encoder is created on the first frame and rebuilt whenever
 * a frame's duration differs from the previous one, reapplying the committed EncoderConfig and the
 * current bitrate each time. The remote SDP decides whether the peer accepts in-band FEC. RTCP
 * report blocks for this stream feed a smoothed loss estimate that can switch FEC on.
 * Configuration changes go through SetCodecConfig, which commits a copy only when the native
 * encoder accepts it.
 */
using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Sdp.Rtp;

namespace VALMEBEX.BelneLio.Opus
{
    public class Encoder : AudioEncoder
    {
        Native _Encoder;
        /// <summary>
        /// -1 until the first frame. Any later change in frame duration triggers a rebuild in
        /// Encode.
        /// </summary>
        double _PacketTime = -1;

        /// <summary>
        /// The committed configuration. Readers get a deep copy through CodecConfig.
        /// </summary>
        EncoderConfig _CodecConfig;

        /// <summary>
        /// Set only from a remote description whose matching payload type has useinbandfec=1.
        /// </summary>
        bool _RemoteSupportsFec;

        /// <summary>
        /// Weight the old estimate keeps in each update, so a new report contributes 1 - 0.75 =
        /// 0.25.
        /// </summary>
        double _PercentLossAlpha = 0.75;
        double _PercentLossVariance = -1;
        long _ReportsReceived;
        double _SmoothedFractionLoss = 0;
        double _LastPercentLoss = 0;

        public EncoderConfig CodecConfig
        {
            // Returns a copy, so the caller's edits take effect only after being passed to
            // SetCodecConfig.
            get { return _CodecConfig.DeepCopy(); }
        }

        public override string Label
        {
            get { return "Opus Encoder"; }
        }

        public Encoder() : this(Format.DefaultConfig) { }

        public Encoder(AudioConfig config)
            : base(new Pcm.Format(config), new Format(config))
        {
            _CodecConfig = new EncoderConfig();
            TargetBitrate = 32;
        }

        public Encoder(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }

        public double Quality
        {
            get { return _CodecConfig.Complexity / 10.0; }
            set
            {
                var config = CodecConfig;
                // Clamped to 0-1 and scaled to the 0-10 complexity range with truncation. For
                // example, 0.75 becomes 7, which the getter then reports as 0.7.
                double quality = (value < 0) ? 0 : (value > 1) ? 1 : value;
                config.Complexity = (int)(quality * 10);
                // With a live encoder, the change is committed only if the native call accepts it.
                // Before creation it is just stored, and Encode applies it when the encoder is
                // built.
                if (_Encoder != null)
                {
                    SetCodecConfig(config);
                }
                else
                {
                    _CodecConfig = config;
                }
            }
        }

        public int PercentLossToTriggerFEC
        {
            // Shares the PacketLossPercent field that DoProcessControlFrames fills with the
            // smoothed loss estimate.
            get { return _CodecConfig.PacketLossPercent; }
            set
            {
                var config = CodecConfig;
                config.PacketLossPercent = value;
                if (_Encoder != null)
                {
                    SetCodecConfig(config);
                }
                else
                {
                    _CodecConfig = config;
                }
            }
        }

        public bool DisableFec { get; set; }

        /// <summary>
        /// Returns the native result, or 0 when no encoder exists. Only on 0 is a copy of config
        /// committed, so later edits to the caller's object do not leak in.
        /// </summary>
        public int SetCodecConfig(EncoderConfig config)
        {
            int result = 0;

            if (_Encoder != null)
            {
                result = _Encoder.SetEncoderConfig(config.GetNativeConfig());
            }
            if (result == 0)
            {
                _CodecConfig = config.DeepCopy();
            }

            return result;
        }

        protected override Error DoProcessSdpMediaDescription(MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            Error error = base.DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
            if (error != null)
            {
                return error;
            }

            // Only the remote description says whether the peer accepts FEC. A description without
            // a matching rtpmap keeps the previous value.
            if (isLocalDescription == false)
            {
                var rtpMap = mediaDescription.GetRtpMapAttribute(OutputFormat.Name, OutputFormat.ClockRate, OutputFormat.Parameters);
                if (rtpMap != null)
                {
                    _RemoteSupportsFec = mediaDescription.GetFormatParameterValue(rtpMap.PayloadType, "useinbandfec") == "1";
                }
            }

            return null;
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            // The incoming frame is reused, and its duration decides whether the encoder must be
            // rebuilt.
            var encodedBuffer = Encode(inputBuffer, OutputFormat, frame.Duration, _RemoteSupportsFec);
            if (encodedBuffer != null)
            {
                frame.AddBuffer(encodedBuffer);
                RaiseFrame(frame);

                // The encoded buffer is freed right after the frame has been raised.
                encodedBuffer.DataBuffer.Free();
            }
        }

        private AudioBuffer Encode(AudioBuffer buffer, AudioFormat outputFormat, double bufferDuration, bool enableFec)
        {
            // Rebuilt on first use or when the frame duration changes, since the native encoder is
            // built for one packet time. Example: switching from 20 ms to 40 ms frames destroys
            // and recreates it.
            if (_Encoder == null || bufferDuration != _PacketTime)
            {
                if (_Encoder != null)
				{
					_Encoder.Destroy();
				}

                _PacketTime = bufferDuration;

				// _Encoder still refers to the destroyed instance here, so this check only picks
				// the log message.
				if (_Encoder == null)
				{
					Log.Debug(LogContext, "Creating new Opus native encoder.");
				}
				else
				{
					Log.Debug(LogContext, "Recreating Opus native encoder.");
				}

                _Encoder = new VALMEBEX.BelneLio.Opus.Native(true, Config.ClockRate, Config.ChannelCount, _PacketTime);

                var config = CodecConfig;
                // On every build, FEC follows remote support and DisableFec alone. This replaces
                // any value in the committed config, including one switched on by loss reports.
                config.ForwardErrorCorrection = enableFec && !DisableFec;
                SetCodecConfig(config);

                // Carries the current bitrate over to the new instance before any target change
                // below.
                _Encoder.Bitrate = Bitrate;
            }

            int prevBitrate = Bitrate;
            int newBitrate = TargetOutputBitrate;

            // A target of zero or less leaves the bitrate unchanged.
            if (newBitrate > 0 && newBitrate != prevBitrate)
            {
				if (prevBitrate > 0)
				{
					Log.Debug(LogContext, string.Format("Changing {0} bitrate from {1}kbps to {2}kbps.", Label, prevBitrate.ToString(), newBitrate.ToString()));
				}

                _Encoder.Bitrate = newBitrate;
				Bitrate = newBitrate;
            }

            var encodedBuffer = _Encoder.Encode(buffer, outputFormat);
            if (encodedBuffer != null)
            {
                encodedBuffer.DataBuffer.LittleEndian = outputFormat.LittleEndian;
                return encodedBuffer;
            }

            return null;
        }

        protected override void DoDestroy()
        {
            if (_Encoder != null)
            {
                _Encoder.Destroy();
                _Encoder = null;
            }
        }

        protected override void DoProcessControlFrames(MediaControlFrame[] controlFrames)
        {
            // Reports that arrive before the first frame has created an encoder are not counted or
            // used.
            if (_Encoder != null)
            {
                var config = CodecConfig;
                bool updateConfig = false;
                foreach (var controlFrame in controlFrames)
                {
                    if (controlFrame is ReportControlFrame)
                    {
                        _ReportsReceived++;

                        foreach (var reportBlock in ((ReportControlFrame)controlFrame).ReportBlocks)
                        {
                            // Only blocks about this encoder's outgoing stream are used.
                            if (reportBlock.SynchronizationSource == OutputSynchronizationSource)
                            {
                                // exponential moving average.  newer observations (variance) are weighted with "alpha"
                                // so older data is weighted more weakly
                                _PercentLossVariance = MathAssistant.Abs(reportBlock.PercentLost - _LastPercentLoss);
                                // Example: with the estimate at 0, _LastPercentLoss at its initial
                                // 0 and a block reporting 0.2, the difference is 0.2. The estimate
                                // becomes 0.75*0 + 0.25*0.2 = 0.05, so PacketLossPercent is set to
                                // 5.
                                _SmoothedFractionLoss = _PercentLossAlpha * _SmoothedFractionLoss + (1 - _PercentLossAlpha) * _PercentLossVariance;

                                // Written into the local copy only. It reaches the encoder only if
                                // FEC is switched on in this same call.
                                config.PacketLossPercent = (int)(_SmoothedFractionLoss * 100);

                                if (DisableFec == false)
                                {
                                    // The threshold is read from the committed config, not from
                                    // the copy being edited. This path only switches FEC on;
                                    // nothing here turns it off.
                                    if (config.ForwardErrorCorrection == false && _RemoteSupportsFec && _SmoothedFractionLoss * 100 >= PercentLossToTriggerFEC)
                                    {
                                        Log.Debug(LogContext, string.Format("Activating FEC for {0}.", Label));

                                        config.ForwardErrorCorrection = true;
                                        updateConfig = true;
                                    }
                                }
                            }
                        }
                    }
                }

                if (updateConfig)
                {
                    SetCodecConfig(config);
                }
            }

            // Always passed to the base class, whether or not an encoder exists.
            base.DoProcessControlFrames(controlFrames);
        }
    }
}
