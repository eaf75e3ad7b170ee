using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp
{
    /// <summary>
    /// Represents an SDP time description.
    /// </summary>
    /// <see cref="http://tools.ietf.org/html/rfc4566"/>
    public class TimeDescription
    {
        /// <summary>
        /// Gets the timing object for the time description.
        /// </summary>
        public Timing Timing { get; private set; }

        /// <summary>
        /// Repeat times keep insertion order; RepeatTimes hands out a copy, so callers cannot
        /// change this list through it.
        /// </summary>
        List<RepeatTime> _RepeatTimes = new List<RepeatTime>();

        /// <summary>
        /// Gets an array of repeat times for the time description.
        /// </summary>
        public RepeatTime[] RepeatTimes
        {
            get { return _RepeatTimes.ToArray(); }
        }

        /// <summary>
        /// Instantiates a new <see cref="TimeDescription"/>.
        /// </summary>
        /// <param name="timing">The timing object for the time description.</param>
        public TimeDescription(Timing timing)
        {
            // Timing is required because ToString always writes the timing line first.
            if (timing == null)
            {
                throw new Exception("timing cannot be null.");
            }

            this.Timing = timing;
        }

        /// <summary>
        /// Adds a repeat time to the time description.
        /// </summary>
        /// <param name="repeatTime">The repeat time to add to the time description.</param>
        public void AddRepeatTime(RepeatTime repeatTime)
        {
            _RepeatTimes.Add(repeatTime);
        }

        /// <summary>
        /// Removes a repeat time from the time description.
        /// </summary>
        /// <param name="repeatTime">The repeat time to remove from the time description.</param>
        /// <returns>Returns true if the repeat time is removed, otherwise false.</returns>
        public bool RemoveRepeatTime(RepeatTime repeatTime)
        {
            // RepeatTime does not override Equals, so only the same instance is removed, not an
            // equal-looking one.
            return _RepeatTimes.Remove(repeatTime);
        }

        /// <summary>
        /// Returns a <see cref="System.String"/> that represents the current <see cref="TimeDescription"/>.
        /// </summary>
        /// <returns>A <see cref="System.String"/> that represents the current <see cref="TimeDescription"/>.</returns>
        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();

            // Each line ends in CRLF: the timing line first, then one line per repeat time.
            builder.Append(this.Timing.ToString() + "\r\n");
            foreach (RepeatTime repeat in RepeatTimes)
            {
                builder.Append(repeat.ToString() + "\r\n");
            }

            return builder.ToString();
        }

        /// <summary>
        /// Parses the specified string.
        /// </summary>
        /// <param name="s">The string to parse.</param>
        /// <returns>The time description.</returns>
        public static TimeDescription Parse(string s)
        {
            string[] lines = Utility.SplitAndClean(s);

            // validate
            if (lines[0][0] != 't')
            {
                // Input whose first line does not start with 't' yields null rather than throwing.
                return null;
            }

            // handle required
            TimeDescription timeDescription = new TimeDescription(Timing.Parse(lines[0]));

            // handle repeat times
            for (int i = 1; i < lines.Length; i++)
            {
                string line = lines[i];

                // Lines other than "r" lines are skipped.
                if (line[0] == 'r')
                {
                    timeDescription.AddRepeatTime(RepeatTime.Parse(line));
                }
            }

            return timeDescription;
        }
    }
}
