/*
 * Holds the members common to signalling messages: success flag, error, redirect URLs, timestamp,
 * a Validate switch and the payload. The payload has two representations, JSON text and raw bytes.
 * Setting one clears the other, and reading the missing one converts it from the other through
 * Base64 and caches it. Every setter except Validate's marks the message dirty. The static
 * timestamp helpers convert DateTime values to and from the text form used on the wire.
 */
using System;

#pragma warning disable 1591

namespace VALMEBEX.BelneLio.Signalling
{
    [Serializable]
    internal abstract class MessageBase : Extensible
    {
        /// <summary>
        /// Determines if the message should be strictly validated.
        /// </summary>
        public bool Validate { get; set; }

        /// <summary>
        /// Determines the success state of this message (this is true if the message is successful).
        /// </summary>
        private bool _Successful = false;
        public bool Successful
        {
            get { return _Successful; }
            set
            {
                _Successful = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// Determines if this message indicates an error, and if so, what error it indicates.
        /// </summary>
        private string _Error = null;
        public string Error
        {
            get { return _Error; }
            set
            {
                _Error = value;
                IsDirty = true;
            }
        }

        private string _RedirectUrl = null;
        public string RedirectUrl
        {
            get { return _RedirectUrl; }
            set
            {
                _RedirectUrl = value;
                IsDirty = true;
            }
        }

        private string _StreamRedirectUrl = null;
        public string StreamRedirectUrl
        {
            get { return _StreamRedirectUrl; }
            set
            {
                _StreamRedirectUrl = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// The time at which the sender of this message constructed it.
        /// </summary>
        private DateTime? _Timestamp = null;
        public DateTime? Timestamp
        {
            get { return _Timestamp; }
            set
            {
                _Timestamp = value;
                IsDirty = true;
            }
        }

        /// <summary>
        /// After a getter caches a conversion, both _DataJson and _DataBytes can be set at once;
        /// each setter keeps only its own representation.
        /// </summary>
        internal string _DataJson = null;
        public string DataJson
        {
            get
            {
                // Both fields are read once into locals, so the checks and the returned value come
                // from the same read.
                string dataJson = _DataJson;
                byte[] dataBytes = _DataBytes;
                if (dataJson != null)
                {
                    return dataJson;
                }
                if (dataBytes != null)
                {
                    // Bytes become a quoted Base64 JSON string, which ToJson then embeds as raw
                    // data.
                    dataJson = JsonSerializer.SerializeString(Base64.Encode(dataBytes));
                    _DataJson = dataJson;
                    return dataJson;
                }
                return null;
            }
            set
            {
                // With Validate on, a non-null value that is not valid JSON throws before anything
                // changes; null is always accepted and clears both representations.
                if (Validate && value != null && !JsonSerializer.IsValidJson(value))
                {
                    throw new Exception("The value is not valid JSON.");
                }

                _DataJson = value;
                _DataBytes = null;
                IsDirty = true;
            }
        }

        internal byte[] _DataBytes = null;
        public byte[] DataBytes
        {
            get
            {
                byte[] dataBytes = _DataBytes;
                string dataJson = _DataJson;
                if (dataBytes != null)
                {
                    return dataBytes;
                }
                if (dataJson != null)
                {
                    // The cached JSON has to be a string holding Base64. If decoding fails, the
                    // getter returns null, caches null, and IsBinary is false.
                    if (!Base64.TryDecode(VALMEBEX.BelneLio.JsonSerializer.DeserializeString(dataJson), out dataBytes))
                    {
                        dataBytes = null;
                    }
                    _DataBytes = dataBytes;
                    return dataBytes;
                }
                return null;
            }
            set
            {
                _DataJson = null;
                _DataBytes = value;
                IsDirty = true;
            }
        }

        public bool IsBinary
        {
            // Because this reads DataBytes, a message whose data JSON is a Base64 string can also
            // count as binary.
            get { return DataBytes != null; }
        }

        public MessageBase()
            : base()
        {
            // Messages start with validation on; FromJson and the channel constructor of Message
            // switch it off temporarily.
            Validate = true;
        }
        
        /// <summary>
        /// Pads each component with leading zeros and always writes ".00" as the fraction, so
        /// sub-second precision is dropped; a month of 3 becomes "03" and a year of 987 becomes
        /// "0987". The DateTime is used as given, with no time zone conversion.
        /// </summary>
        protected static string SerializeTimestamp(DateTime? timestamp)
        {
            // Serializes in the format: yyyy-MM-ddTHH:mm:ss.00
            string timestampClear = null;
            if (timestamp != null)
            {
                string year = timestamp.Value.Year.ToString();
                string month = timestamp.Value.Month.ToString();
                string day = timestamp.Value.Day.ToString();
                string hour = timestamp.Value.Hour.ToString();
                string minute = timestamp.Value.Minute.ToString();
                string second = timestamp.Value.Second.ToString();
                
                while (year.Length < 4)
                {
                    year = "0" + year;
                }
                while (month.Length < 2)
                {
                    month = "0" + month;
                }
                while (day.Length < 2)
                {
                    day = "0" + day;
                }
                while (hour.Length < 2)
                {
                    hour = "0" + hour;
                }
                while (minute.Length < 2)
                {
                    minute = "0" + minute;
                }
                while (second.Length < 2)
                {
                    second = "0" + second;
                }

                timestampClear = string.Format("{0}-{1}-{2}T{3}:{4}:{5}.00", year, month, day, hour, minute, second);
            }

            return VALMEBEX.BelneLio.JsonSerializer.SerializeString(timestampClear);
        }

        protected static DateTime DeserializeTimestamp(string timestampJson)
        {
            string timestampClear = VALMEBEX.BelneLio.JsonSerializer.DeserializeString(timestampJson);

            // The current UTC time is the fallback whenever the text is empty, does not match the
            // expected shape, or has a part that fails to parse.
            DateTime timestamp = DateTime.UtcNow;
            if (!string.IsNullOrEmpty(timestampClear))
            {
                // Expects date and time separated by a single T, three dash-separated date parts,
                // three colon-separated time parts, and seconds with exactly one dot; the fraction
                // after the dot is ignored.
                string[] dateAndTime = timestampClear.Split('T');
                if (dateAndTime.Length == 2)
                {
                    string dateClear = dateAndTime[0];
                    string timeClear = dateAndTime[1];

                    string[] dateParts = dateClear.Split('-');
                    if (dateParts.Length == 3)
                    {
                        string yearClear = dateParts[0];
                        string monthClear = dateParts[1];
                        string dayClear = dateParts[2];

                        string[] timeParts = timeClear.Split(':');
                        if (timeParts.Length == 3)
                        {
                            string hourClear = timeParts[0];
                            string minuteClear = timeParts[1];

                            string[] secondParts = timeParts[2].Split('.');
                            if (secondParts.Length == 2)
                            {
                                string secClear = secondParts[0];
                                
                                int year = 0;
                                int month = 0;
                                int day = 0;
                                int hour = 0;
                                int minute = 0;
                                int sec = 0;

                                if (ParseAssistant.TryParseIntegerValue(yearClear, out year) &&
                                    ParseAssistant.TryParseIntegerValue(monthClear, out month) &&
                                    ParseAssistant.TryParseIntegerValue(dayClear, out day) &&
                                    ParseAssistant.TryParseIntegerValue(hourClear, out hour) &&
                                    ParseAssistant.TryParseIntegerValue(minuteClear, out minute) &&
                                    ParseAssistant.TryParseIntegerValue(secClear, out sec))
                                {
                                    // The result has an unspecified Kind. Parts that parse but are
                                    // out of range, such as month 13, make the DateTime
                                    // constructor throw instead of falling back.
                                    timestamp = new DateTime(year, month, day, hour, minute, sec);
                                }
                            }
                        }
                    }
                }
            }

            return timestamp;
        }
    }
}
