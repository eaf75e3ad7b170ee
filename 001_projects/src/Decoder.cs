/*
 * Opus decoding stage that turns each incoming encoded buffer into one or more PCM buffers and
 * raises each one as its own frame. The native decoder is created lazily on the first non-null
 * buffer. Its packet time comes from the remote SDP ptime, else the first frame's duration, else a
 * default. Before the normal decode, any gap the base class reports through MissingDuration is
 * filled: first with audio recovered from the packet's in-band FEC data, then with concealment
 * audio until the gap is covered. Local SDP processing advertises in-band FEC and, for
 * multi-channel output, stereo.
 */
using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Sdp.Rtp;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Opus
{
    public class Decoder : AudioDecoder
    {
        public override string Label
        {
            get { return "Opus Decoder"; }
        }

        /// <summary>
        /// Created on the first decode and released in DoDestroy. Its packet time is fixed at
        /// creation, so later SDP changes to _PacketTime do not reach an existing instance.
        /// </summary>
        Native _Decoder;
        /// <summary>
        /// -1 means not yet known. It is set from the remote SDP ptime or, failing that, from the
        /// first frame.
        /// </summary>
        double _PacketTime = -1;

        public Decoder()
            : this(new Format().Config)
        {
        }

        public Decoder(AudioConfig config)
            : base(new Format(config), new Pcm.Format(config))
        {
            // disable the abstract class's plc implementation, as opus plc is a good one
            DisablePlc = true;
        }

        /// <summary>
        /// Same as the config constructor, then attaches the given output as this decoder's source.
        /// </summary>
        public Decoder(IAudioOutput input)
            : this(input.Config)
        {
            AddInput(input);
        }

        /// <summary>
        /// Returns null when there is no encoded buffer, so DoProcessFrame raises nothing.
        /// Otherwise the list always ends with the normal decode of this packet, which may itself
        /// be null.
        /// </summary>
        private List<AudioBuffer> Decode(AudioFrame frame, AudioBuffer encodedBuffer)
        {
            if (encodedBuffer != null)
            {
                if (_Decoder == null)
                {
                    // Only used if SDP has not already supplied a packet time. A frame with zero
                    // or negative duration falls back to the default.
                    if (_PacketTime == -1)
                    {
                        if (frame.Duration > 0)
                        {
                            _PacketTime = frame.Duration;
                        }
                        else
                        {
                            _PacketTime = Constants.DefaultMillisecondsPerAudioFrame;
                        }
                    }

                    _Decoder = new Native(false, Config.ClockRate, Config.ChannelCount, _PacketTime);
                }

                var audioBuffers = new List<AudioBuffer>();

                int fecDurationMs = 0;
                // FEC is tried once, on the current packet's redundant data. Whatever duration it
                // recovers is subtracted from the gap before concealment starts.
                if (MissingDuration > 0)
                {
                    var fecBuffer = DecodeFec(encodedBuffer);
                    if (fecBuffer != null)
                    {
                        fecDurationMs = SoundUtility.CalculateDuration(fecBuffer.DataBuffer.Length, Config);
                        Log.Verbose(LogContext, string.Format("Opus decoder recovered {0}ms of audio using forward error correction (FEC).", fecDurationMs.ToString()));
                        MissingDuration -= fecDurationMs;
                        audioBuffers.Add(fecBuffer);
                    }
                }

                double plcDurationMs = 0;
                // Concealment repeats until the gap is covered. Each pass subtracts the duration
                // of the bytes it produced, so the last buffer may overshoot and leave
                // MissingDuration below zero.
                while (MissingDuration > 0)
                {
                    var plcBuffer = DecodePlc();
                    if (plcBuffer == null)
                    {
                        // When the native decoder yields nothing, the base class generator is
                        // asked for the whole remaining gap.
                        plcBuffer = GeneratePlc(MissingDuration);
                    }
                    var durationMs = SoundUtility.CalculateDuration(plcBuffer.DataBuffer.Length, Config);
                    Log.Verbose(LogContext, string.Format("Opus decoder generated {0}ms of audio using packet loss concealment (PLC).", durationMs.ToString()));
                    MissingDuration -= durationMs;
                    plcDurationMs += durationMs;
                    // Inserted at the front, so concealment comes before the FEC buffer and the
                    // normal decode. Example: a 60 ms gap with 20 ms recovered by FEC and 20 ms
                    // per concealment pass gives [plc, plc, fec, normal].
                    audioBuffers.Insert(0, plcBuffer);
                }

                audioBuffers.Add(DecodeNormal(encodedBuffer));

                return audioBuffers;
            }
            
            return null;
        }

        private AudioBuffer DecodePlc()
        {
            // No packet is passed, so the native decoder is asked to produce audio on its own. A
            // non-null result is marked as concealment.
            var plcBuffer = Decode((AudioBuffer)null, false);
            if (plcBuffer != null)
            {
                plcBuffer.GeneratedByPlc = true;
            }
            return plcBuffer;
        }

        private AudioBuffer DecodeFec(AudioBuffer encodedFrame)
        {
            // Decodes the same packet with the FEC flag set, so the native decoder works from its
            // redundant data. A non-null result is marked as recovered.
            var fecBuffer = Decode(encodedFrame, true);
            if (fecBuffer != null)
            {
                fecBuffer.RecoveredByFec = true;
            }
            return fecBuffer;
        }

        private AudioBuffer DecodeNormal(AudioBuffer encodedFrame)
        {
            return Decode(encodedFrame, false);
        }

        private AudioBuffer Decode(AudioBuffer encodedFrame, bool fec)
        {
            var audioBuffer = _Decoder.Decode(encodedFrame, OutputFormat, fec);
            if (audioBuffer != null)
            {
                // Stamps the byte order declared by OutputFormat onto the decoded data.
                audioBuffer.DataBuffer.LittleEndian = OutputFormat.LittleEndian;
                return audioBuffer;
            }
            return null;
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            var audioBuffers = Decode(frame, inputBuffer);
            if (audioBuffers != null)
            {
                foreach (var audioBuffer in audioBuffers)
                {
                    if (audioBuffer != null)
                    {
                        AudioFrame frameToUse;

                        // A single buffer reuses the incoming frame. With several buffers, each
                        // gets its own clone so their durations and buffers stay separate.
                        if (audioBuffers.Count == 1)
                        {
                            frameToUse = frame;
                        }
                        else
                        {
                            frameToUse = frame.Clone();
                        }

                        // Duration is recomputed from the decoded byte count, so each frame
                        // reflects the audio it carries rather than the packet's duration.
                        frameToUse.Duration = SoundUtility.CalculateDuration(audioBuffer.DataBuffer.Length, OutputConfig);
                        frameToUse.AddBuffer(audioBuffer);
                        RaiseFrame(frameToUse);
                    }
                }

                // Buffers are freed only after every frame in the list has been raised.
                foreach (var audioBuffer in audioBuffers)
                {
                    if (audioBuffer != null)
                    {
                        audioBuffer.DataBuffer.Free();
                    }
                }
            }
        }

        protected override void DoDestroy()
        {
            if (_Decoder != null)
            {
                _Decoder.Destroy();
                // Clearing the field means a later decode would build a fresh native decoder.
                _Decoder = null;
            }
        }

        protected override Error DoProcessSdpMediaDescription(MediaDescription mediaDescription, bool isOffer, bool isLocalDescription)
        {
            Error error = base.DoProcessSdpMediaDescription(mediaDescription, isOffer, isLocalDescription);
            if (error != null)
            {
                return error;
            }

            // For our own description, advertise in-band FEC and, with more than one output
            // channel, stereo, on the payload type matching the input format. Without a matching
            // rtpmap nothing is added.
            if (isLocalDescription)
            {
                var rtpMap = mediaDescription.GetRtpMapAttribute(InputFormat.Name, InputFormat.ClockRate, InputFormat.Parameters);
                if (rtpMap != null)
                {
                    mediaDescription.SetFormatParameterValue(rtpMap.PayloadType, "useinbandfec", "1");
                    if (OutputConfig.ChannelCount > 1)
                    {
                        mediaDescription.SetFormatParameterValue(rtpMap.PayloadType, "stereo", "1");
                    }
                }
            }
            else
            {
                // For the remote description, record its ptime (or the default). It only takes
                // effect if the native decoder has not been created yet.
                int packetTime = Constants.DefaultMillisecondsPerAudioFrame;

                var packetTimeAttribute = mediaDescription.GetPacketTimeAttribute();
                if (packetTimeAttribute != null)
                {
                    packetTime = packetTimeAttribute.PacketTime;
                }

                _PacketTime = packetTime;
            }

            return null;
        }
    }
}
