/*
 * Represents one DTMF digit, pause or silence as a string value with a duration in milliseconds,
 * and converts it to and from telephone-event packets, JSON and dial strings. ToPacket and
 * FromPacket translate between milliseconds and clock ticks, and between values and event codes
 * through two matching switch tables. FromToneString expands a dial string into digits separated
 * by empty gap tones, and ToToneString folds such a list back. The static presets build a fresh
 * instance on every access, so mutating one never affects another.
 */
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio.Dtmf
{
    public class Tone
    {
        /// <summary>
        /// One character: a digit, *, #, A to D, PauseValue, or EmptyValue for silence. Any other
        /// string maps to event code -1.
        /// </summary>
        public string Value { get; private set; }

        /// <summary>
        /// Milliseconds. The Sender overwrites it on its working copies with the cumulative sent
        /// duration.
        /// </summary>
        public int Duration { get; internal set; }

        /// <summary>
        /// Set only by FromPacket and FromJson; the public constructors and Clone leave it false.
        /// </summary>
        public bool End { get; private set; }

        /// <summary>
        /// Milliseconds already emitted by the Sender while this tone sits at the head of its
        /// queue.
        /// </summary>
        internal int SentDuration { get; set; }

        private Tone()
        {
        }

        public Tone(string value) : this(value, 100)
        {
        }

        public Tone(string value, int duration)
        {
            Value = value;
            Duration = duration;
        }

        /// <summary>
        /// Copies only Value and Duration, so End and SentDuration start over at their defaults on
        /// the copy.
        /// </summary>
        public Tone Clone()
        {
            return Clone(Duration);
        }

        public Tone Clone(int duration)
        {
            return new Tone(Value, duration);
        }

        public string ToJson()
        {
            return ToJson(this);
        }

        public static string ToJson(Tone tone)
        {
            // Writes value, duration and end. SentDuration is left out and does not survive a
            // round trip.
            return JsonSerializer.SerializeObject(tone, delegate (Tone obj, Dictionary<string, string> jsonObj)
            {
                jsonObj["value"] = JsonSerializer.SerializeString(obj.Value);
                jsonObj["duration"] = JsonSerializer.SerializeInteger(obj.Duration);
                jsonObj["end"] = JsonSerializer.SerializeBoolean(obj.End);
            });
        }

        public static Tone FromJson(string toneJson)
        {
            return JsonSerializer.DeserializeObject(toneJson, delegate ()
            {
                // Keys absent from the JSON leave Value null, Duration 0 and End false, and
                // unknown keys are ignored.
                return new Tone();
            }, delegate (Tone tone, string key, string valueJson)
            {
                switch (key)
                {
                    case "value":
                        tone.Value = JsonSerializer.DeserializeString(valueJson);
                        break;
                    case "duration":
                        tone.Duration = JsonSerializer.DeserializeInteger(valueJson).Value;
                        break;
                    case "end":
                        tone.End = JsonSerializer.DeserializeBoolean(valueJson).Value;
                        break;
                }
            });
        }

        public static string ToJsonArray(Tone[] tones)
        {
            return JsonSerializer.SerializeObjectArray(tones, ToJson);
        }

        public static Tone[] FromJsonArray(string tonesJson)
        {
            var tones = JsonSerializer.DeserializeObjectArray(tonesJson, FromJson);
            if (tones == null)
            {
                return null;
            }

            return tones.ToArray();
        }

        /// <summary>
        /// Milliseconds to ticks with integer arithmetic: 100 ms at 8000 Hz gives 800. End is
        /// copied, and Volume stays at the Packet default.
        /// </summary>
        public Packet ToPacket(int clockRate)
        {
            return new Packet()
            {
                EventCode = EventCodeFromValue(Value),
                Duration = Duration * clockRate / 1000,
                End = End
            };
        }

        /// <summary>
        /// Ticks back to milliseconds, truncating: 800 ticks at 8000 Hz gives 100, and 7 ticks
        /// gives 0. Unknown codes, including the -1 end marker, yield the empty value.
        /// </summary>
        public static Tone FromPacket(Packet packet, int clockRate)
        {
            return new Tone(ValueFromEventCode(packet.EventCode), packet.Duration * 1000 / clockRate)
            {
                End = packet.End
            };
        }

        public override string ToString()
        {
            if (Value == EmptyValue)
            {
                return string.Format("[empty] ({0}ms)", Duration.ToString());
            }
            else if (Value == PauseValue)
            {
                return string.Format("[pause] ({0}ms)", Duration.ToString());
            }
            else if (End)
            {
                return string.Format("{0} ({1}ms) [end]", Value, Duration.ToString());
            }
            else
            {
                return string.Format("{0} ({1}ms)", Value, Duration.ToString());
            }
        }

        /// <summary>
        /// Silence between digits, and the value every unrecognised event code decodes to.
        /// </summary>
        public static string EmptyValue
        {
            get { return ""; }
        }

        /// <summary>
        /// The comma of dial strings. It maps to event code 99 in this class's tables, and the
        /// Sender never transmits it.
        /// </summary>
        public static string PauseValue
        {
            get { return ","; }
        }

        public static string ZeroValue
        {
            get { return "0"; }
        }

        public static string OneValue
        {
            get { return "1"; }
        }

        public static string TwoValue
        {
            get { return "2"; }
        }

        public static string ThreeValue
        {
            get { return "3"; }
        }

        public static string FourValue
        {
            get { return "4"; }
        }

        public static string FiveValue
        {
            get { return "5"; }
        }

        public static string SixValue
        {
            get { return "6"; }
        }

        public static string SevenValue
        {
            get { return "7"; }
        }

        public static string EightValue
        {
            get { return "8"; }
        }

        public static string NineValue
        {
            get { return "9"; }
        }

        public static string StarValue
        {
            get { return "*"; }
        }

        public static string HashValue
        {
            get { return "#"; }
        }

        public static string AValue
        {
            get { return "A"; }
        }

        public static string BValue
        {
            get { return "B"; }
        }

        public static string CValue
        {
            get { return "C"; }
        }

        public static string DValue
        {
            get { return "D"; }
        }

        /// <summary>
        /// Fixed pause length in milliseconds. FromToneString uses it for every comma regardless of
        /// the requested duration.
        /// </summary>
        public static int PauseDuration
        {
            get { return 2000; }
        }

        /// <summary>
        /// Zero duration. Receiver and Sender start from this before any packet.
        /// </summary>
        public static Tone Empty
        {
            get { return new Tone(EmptyValue, 0); }
        }

        public static Tone Pause
        {
            get { return new Tone(PauseValue, PauseDuration); }
        }

        public static Tone Zero
        {
            get { return new Tone(ZeroValue, 100); }
        }

        public static Tone One
        {
            get { return new Tone(OneValue, 100); }
        }

        public static Tone Two
        {
            get { return new Tone(TwoValue, 100); }
        }

        public static Tone Three
        {
            get { return new Tone(ThreeValue, 100); }
        }

        public static Tone Four
        {
            get { return new Tone(FourValue, 100); }
        }

        public static Tone Five
        {
            get { return new Tone(FiveValue, 100); }
        }

        public static Tone Six
        {
            get { return new Tone(SixValue, 100); }
        }

        public static Tone Seven
        {
            get { return new Tone(SevenValue, 100); }
        }

        public static Tone Eight
        {
            get { return new Tone(EightValue, 100); }
        }

        public static Tone Nine
        {
            get { return new Tone(NineValue, 100); }
        }

        public static Tone Star
        {
            get { return new Tone(StarValue, 100); }
        }

        public static Tone Hash
        {
            get { return new Tone(HashValue, 100); }
        }

        public static Tone A
        {
            get { return new Tone(AValue, 100); }
        }

        public static Tone B
        {
            get { return new Tone(BValue, 100); }
        }

        public static Tone C
        {
            get { return new Tone(CValue, 100); }
        }

        public static Tone D
        {
            get { return new Tone(DValue, 100); }
        }

        public static Tone[] FromToneString(string toneString)
        {
            return FromToneString(toneString, 100, 100);
        }

        public static Tone[] FromToneString(string toneString, int duration)
        {
            return FromToneString(toneString, duration, 100);
        }

        /// <summary>
        /// Builds one tone per character, with an empty gap tone between neighbours but none before
        /// the first or after the last. With the defaults, "1,2" gives 1 (100 ms), empty (100),
        /// pause (2000), empty (100), 2 (100).
        /// </summary>
        public static Tone[] FromToneString(string toneString, int duration, int interToneGap)
        {
            // Digit durations are clamped to 40–2000 ms and the gap to at least 40 ms. For
            // example, 10 becomes 40 and 5000 becomes 2000.
            duration = MathAssistant.Max(40, MathAssistant.Min(2000, duration));
            interToneGap = MathAssistant.Max(40, interToneGap);

            var result = new List<Tone>();
            for (var i = 0; i < toneString.Length; i++)
            {
                if (i > 0)
                {
                    result.Add(new Tone(EmptyValue, interToneGap));
                }

                // Characters are not validated. One outside the tables still becomes a tone and
                // later maps to event code -1.
                var s = toneString.Substring(i, 1);
                if (s == PauseValue)
                {
                    result.Add(new Tone(s, PauseDuration));
                }
                else
                {
                    result.Add(new Tone(s, duration));
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Empty tones and a null Value append nothing, so the gaps from FromToneString vanish and
        /// "1,2" comes back unchanged.
        /// </summary>
        public static string ToToneString(Tone[] tones)
        {
            var builder = new StringBuilder();
            foreach (var tone in tones)
            {
                builder.Append(tone.Value);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Maps codes 0–15 to the digits, *, #, and A to D in that order, and 99 to pause. Every
        /// other code becomes the empty value.
        /// </summary>
        private static string ValueFromEventCode(int eventCode)
        {
            switch (eventCode)
            {
                case 0:
                    return ZeroValue;
                case 1:
                    return OneValue;
                case 2:
                    return TwoValue;
                case 3:
                    return ThreeValue;
                case 4:
                    return FourValue;
                case 5:
                    return FiveValue;
                case 6:
                    return SixValue;
                case 7:
                    return SevenValue;
                case 8:
                    return EightValue;
                case 9:
                    return NineValue;
                case 10:
                    return StarValue;
                case 11:
                    return HashValue;
                case 12:
                    return AValue;
                case 13:
                    return BValue;
                case 14:
                    return CValue;
                case 15:
                    return DValue;
                case 99:
                    return PauseValue;
                default:
                    return EmptyValue;
            }
        }

        /// <summary>
        /// Inverse of ValueFromEventCode for the same seventeen strings. Anything else, including
        /// the empty value, returns -1, which ValueFromEventCode turns back into empty.
        /// </summary>
        private static int EventCodeFromValue(string eventString)
        {
            switch (eventString)
            {
                case "0":
                    return 0;
                case "1":
                    return 1;
                case "2":
                    return 2;
                case "3":
                    return 3;
                case "4":
                    return 4;
                case "5":
                    return 5;
                case "6":
                    return 6;
                case "7":
                    return 7;
                case "8":
                    return 8;
                case "9":
                    return 9;
                case "*":
                    return 10;
                case "#":
                    return 11;
                case "A":
                    return 12;
                case "B":
                    return 13;
                case "C":
                    return 14;
                case "D":
                    return 15;
                case ",":
                    return 99;
                default:
                    return -1;
            }
        }
    }
}
