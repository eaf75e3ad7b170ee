/*
 * Models one SDP repeat line as TimeSpan values: a repeat interval, an active duration and an
 * ordered list of offsets. ToString writes "r=" followed by these values in whole seconds,
 * separated by single spaces. Parse reads that same form back. TimeDescription.Parse calls it for
 * each "r" line that Message.Parse gathered after a "t" line.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp
{
    public class RepeatTime
    {
        public TimeSpan RepeatInterval { get; private set; }

        public TimeSpan ActiveDuration { get; private set; }

        readonly List<TimeSpan> _Offsets = new List<TimeSpan>();

        /// <summary>
        /// Returns a copy of the list, so changing the array does not change the offsets; use
        /// AddOffset or RemoveOffset instead.
        /// </summary>
        public TimeSpan[] Offsets
        {
            get { return _Offsets.ToArray(); }
        }

        public RepeatTime(TimeSpan repeatInterval, TimeSpan activeDuration)
            : this(repeatInterval, activeDuration, null)
        {
        }

        public RepeatTime(TimeSpan repeatInterval, TimeSpan activeDuration, TimeSpan[] offsets)
        {
            RepeatInterval = repeatInterval;
            ActiveDuration = activeDuration;
            // A null offsets array leaves the list empty.
            if (offsets != null)
            {
                _Offsets.AddRange(offsets);
            }
        }

        public void AddOffset(TimeSpan offset)
        {
            _Offsets.Add(offset);
        }

        public bool RemoveOffset(TimeSpan offset)
        {
            return _Offsets.Remove(offset);
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            builder.Append("r=");
            // The int cast drops fractional seconds, so 90.7 s is written as 90.
            builder.Append(((int)RepeatInterval.TotalSeconds).ToString());
            builder.Append(" ");
            builder.Append(((int)ActiveDuration.TotalSeconds).ToString());
            foreach (TimeSpan offset in Offsets)
            {
                builder.Append(" ");
                builder.Append(((int)offset.TotalSeconds).ToString());
            }

            return builder.ToString();
        }

        public static RepeatTime Parse(string s)
        {
            // remove status info and split
            s = s.Substring(2);
            // Expects "r=<interval> <duration> [offsets...]" in seconds, for example "r=604800
            // 3600 0 90000" gives 7 days, 1 hour, and offsets of 0 and 25 hours; fewer than two
            // parts throws an index error.
            string[] parts = s.Split(' ');

            TimeSpan repeatInterval = new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(parts[0]));
            TimeSpan activeDuration = new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(parts[1]));
            RepeatTime repeatTime = new RepeatTime(repeatInterval, activeDuration);

            for (int i = 2; i < parts.Length; i++)
            {
                repeatTime.AddOffset(new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(parts[i])));
            }

            return repeatTime;
        }
    }
}
