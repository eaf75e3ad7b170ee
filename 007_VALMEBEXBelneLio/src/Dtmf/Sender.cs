/*
 * Generates outgoing telephone-event frames from a queue of tones. InsertTones appends tones under
 * a lock. Each RaiseTone call advances the head tone by the given duration and builds a packet
 * carrying the cumulative duration. It raises one frame, or three identical frames when the tone
 * finishes. Empty and pause tones use up queue time but send nothing, so they form gaps. Tone and
 * the two events track what was last sent, and frames arriving through the pipe are forwarded
 * untouched.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Dtmf
{
    public class Sender : AudioPipe
    {
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Sender));

        private static Format CreateFormat(int clockRate)
        {
            return new Format(clockRate)
            {
                IsPacketized = true
            };
        }

        public override string Label
        {
            get { return "DTMF Sender"; }
        }

        public Tone Tone { get; private set; }

        public event Action1<Tone> OnTone;

        public event Action1<Tone> OnToneChange;

        public Sender() : this(new Format().ClockRate)
        {
        }

        /// <summary>
        /// Tones waiting to be sent, with the head being the one in progress. Every read and write
        /// goes through _ToneQueueLock.
        /// </summary>
        private List<Tone> _ToneQueue = new List<Tone>();
        private object _ToneQueueLock = new object();
        /// <summary>
        /// True when the next packet starts a new tone. It becomes the RTP header marker of that
        /// packet's frames.
        /// </summary>
        private volatile bool _NextStart = true;

        public Sender(int clockRate) : base(CreateFormat(clockRate), CreateFormat(clockRate))
        {
            Tone = Tone.Empty;
        }

        /// <summary>
        /// All entries are checked before any is queued, so one null rejects the whole array. The
        /// queue holds the caller's own Tone objects, whose SentDuration RaiseTone advances.
        /// </summary>
        public void InsertTones(Tone[] tones)
        {
            if (tones == null)
            {
                throw new Exception("Tones cannot be null.");
            }
            foreach (Tone tone in tones)
            {
                if (tone == null)
                {
                    throw new Exception("Tone cannot be null.");
                }
            }

            if (tones.Length > 0)
            {
                lock (_ToneQueueLock)
                {
                    _ToneQueue.AddRange(tones);

                    // end with empty tone
                    var lastTone = tones[tones.Length - 1];
                    // The trailing 100 ms empty tone is added only when a batch ends on a digit.
                    // For example, inserting One and Two queues One, Two, empty.
                    if (lastTone.Value != Tone.EmptyValue && lastTone.Value != Tone.PauseValue)
                    {
                        _ToneQueue.Add(new Tone(Tone.EmptyValue, 100));
                    }
                }
            }
        }

        public bool HasTone()
        {
            lock (_ToneQueueLock)
            {
                return _ToneQueue.Count > 0;
            }
        }

        public bool RaiseTone(int duration, long timestamp, long synchronizationSource)
        {
            return RaiseTone(duration, timestamp, synchronizationSource, -1) != 0;
        }

        /// <summary>
        /// Returns the number of frames raised: 0 for an empty queue or an empty or pause head, 1
        /// mid-tone, and 3 when the tone ends.
        /// </summary>
        internal int RaiseTone(int duration, long timestamp, long synchronizationSource, long sequenceNumber)
        {
            if (duration <= 0)
            {
                duration = Constants.DefaultMillisecondsPerAudioFrame;
            }

            Tone sentTone, tone;
            bool nextStart = _NextStart;
            bool nextEnd = false;

            lock (_ToneQueueLock)
            {
                if (_ToneQueue.Count == 0)
                {
                    return 0;
                }

                sentTone = _ToneQueue[0];

                // calculate duration of this packet
                tone = sentTone.Clone();
                // The packet duration is cumulative: a 100 ms tone sent in 20 ms steps gives
                // packets of 20, 40, 60, 80 and 100 ms, and the fifth ends it. The timestamp is
                // then moved back by the whole sent duration. If the caller's timestamp grows by
                // the same span each call, every packet of the tone keeps one timestamp.
                tone.Duration = sentTone.SentDuration + duration;

                // increase sent duration
                sentTone.SentDuration = tone.Duration;

                // adjust timestamp
                timestamp -= SoundUtility.CalculateTimestampDeltaFromDuration(sentTone.SentDuration, OutputFormat.ClockRate);

                if (sentTone.SentDuration >= sentTone.Duration)
                {
                    // remove tone and assign next start
                    _ToneQueue.RemoveAt(0);
                    _NextStart = true;
                    nextEnd = true;
                }
                else
                {
                    _NextStart = false;
                    nextEnd = false;
                }
            }

            // Empty and pause tones still used up queue time above, but they send no packet,
            // leaving a silent gap.
            if (tone.Value == null || tone.Value == Tone.EmptyValue)
            {
                return 0;
            }
            else if (tone.Value == Tone.PauseValue)
            {
                return 0;
            }
            else
            {
                var packet = tone.ToPacket(Config.ClockRate);
                packet.Volume = 10;
                // The clone's End is false, so the end flag and the marker come from the queue
                // bookkeeping above.
                packet.End = nextEnd;
                packet.Start = nextStart;
                return DoRaisePacket(packet, synchronizationSource, timestamp, sequenceNumber);
            }
        }

        private int DoRaisePacket(Packet packet, long synchronizationSource, long timestamp, long sequenceNumber)
        {
            // This pooled buffer backs every frame raised below and is freed in the finally block
            // after all of them.
            var dataBuffer = _DataBufferPool.Take(packet.GetLength());

            try
            {
                packet.WriteTo(dataBuffer);

                ProcessPacket(packet);

                if (packet.End)
                {
                    ProcessPacket(new Packet()
                    {
                        EventCode = -1,
                        End = true,
                        Duration = 0,
                        Volume = 0
                    });
                }

                var frameIndex = 0;

                RaiseFrame(GetFrame(dataBuffer, packet.Start, synchronizationSource, timestamp, sequenceNumber, frameIndex++));
                // An end packet goes out three times with the same timestamp and payload. The
                // Receiver drops the copies because their duration does not grow.
                if (packet.End)
                {
                    RaiseFrame(GetFrame(dataBuffer, packet.Start, synchronizationSource, timestamp, sequenceNumber, frameIndex++));
                    RaiseFrame(GetFrame(dataBuffer, packet.Start, synchronizationSource, timestamp, sequenceNumber, frameIndex++));
                }

                return frameIndex;
            }
            finally
            {
                dataBuffer.Free();
            }
        }

        private AudioFrame GetFrame(DataBuffer dataBuffer, bool start, long synchronizationSource, long timestamp, long sequenceNumber, int frameIndex)
        {
            var audioBuffer = new PacketizedAudioBuffer(dataBuffer, OutputFormat, new RtpPacketHeader()
            {
                Marker = start
            })
            {
            };

            var result = new AudioFrame(-1, audioBuffer)
            {
                SynchronizationSource = synchronizationSource,
                Timestamp = timestamp
            };

            // -1 means no sequence number. Otherwise each frame gets base plus frame index, and
            // the RTP field wraps at 65536, so 65535 + 1 becomes 0.
            if (sequenceNumber != -1)
            {
                sequenceNumber += frameIndex;

                result.SequenceNumber = sequenceNumber;
                result.RtpSequenceNumber = (int)(sequenceNumber % 65536);
                result.LastBuffer.SequenceNumber = sequenceNumber;
                result.LastBuffer.RtpHeader.SequenceNumber = result.RtpSequenceNumber;
            }

            return result;
        }

        private void ProcessPacket(Packet packet)
        {
            var previousTone = Tone;
            Tone = Tone.FromPacket(packet, Config.ClockRate);
            if (Tone.Value != previousTone.Value)
            {
                // Listeners get the live Tone, not a zero-duration copy as in the Receiver.
                RaiseToneChange(Tone);
            }
            RaiseTone(Tone);
        }

        private void RaiseTone(Tone tone)
        {
            var onTone = OnTone;
            if (onTone != null)
            {
                onTone(tone);
            }
        }

        private void RaiseToneChange(Tone tone)
        {
            var onToneChange = OnToneChange;
            if (onToneChange != null)
            {
                onToneChange(tone);
            }
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            RaiseFrame(frame);
        }

        protected override void DoDestroy()
        {
        }
    }
}
