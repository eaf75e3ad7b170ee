/*
 * Turns incoming telephone-event frames into Tone state and events. Each frame's payload is parsed
 * into a Packet, and repeats are filtered by comparing its timestamp and duration with the last
 * accepted packet. Each accepted packet updates Tone and raises OnTone, plus OnToneChange when the
 * digit changes. The frame is then passed on unchanged. An end packet is followed by a synthetic
 * empty packet, so listeners see the tone stop.
 */
namespace VALMEBEX.BelneLio.Dtmf
{
    public class Receiver : AudioPipe
    {
        /// <summary>
        /// Both start at 0, so a first frame with timestamp 0 passes only if its duration is above
        /// 0.
        /// </summary>
        private long LastTimestamp;
        private long LastDuration;

        private static Format CreateFormat(int clockRate)
        {
            return new Format(clockRate)
            {
                IsPacketized = true
            };
        }

        public override string Label
        {
            get { return "DTMF Receiver"; }
        }

        public override bool Disabled
        {
            get { return false; }
        }

        public Tone Tone { get; private set; }

        public event Action1<Tone> OnTone;

        public event Action1<Tone> OnToneChange;

        public Receiver() : this(new Format().ClockRate)
        {
        }

        public Receiver(int clockRate) : base(CreateFormat(clockRate), CreateFormat(clockRate))
        {
            Tone = Tone.Empty;
        }

        protected override void DoProcessFrame(AudioFrame frame, AudioBuffer inputBuffer)
        {
            var packet = Packet.ReadFrom(inputBuffer.DataBuffer);
            if (packet == null)
            {
                Log.Error("Malformed telephone-event packet.");
                return;
            }

            // A packet with the same timestamp and no greater duration is a repeat, such as the
            // extra copies of an end packet. It is dropped without raising a frame.
            if (frame.Timestamp != LastTimestamp || (frame.Timestamp == LastTimestamp && packet.Duration > LastDuration))
            {
                LastTimestamp = frame.Timestamp;
                LastDuration = packet.Duration;

                ProcessPacket(packet);

                if (packet.End)
                {
                    // Event code -1 decodes to the empty value, so this resets Tone to empty with
                    // 0 ms and fires OnToneChange.
                    ProcessPacket(new Packet()
                    {
                        EventCode = -1,
                        End = true,
                        Duration = 0,
                        Volume = 0
                    });
                }

                RaiseFrame(frame);
            }
        }

        private void ProcessPacket(Packet packet)
        {
            var previousTone = Tone;
            Tone = Tone.FromPacket(packet, Config.ClockRate);
            if (Tone.Value != previousTone.Value)
            {
                // Change listeners get a copy with duration 0, which also drops End. OnTone gets
                // the live instance.
                RaiseToneChange(Tone.Clone(0));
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

        protected override void DoDestroy()
        {
        }
    }
}
