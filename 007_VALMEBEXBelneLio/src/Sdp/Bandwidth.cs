/*
 * Holds one SDP bandwidth line, a modifier such as those in BandwidthType plus a numeric value,
 * written as "b=type:value" by ToString and read back by Parse.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp {
    public class Bandwidth {

        #region Properties

        public string BandwidthType { get; private set; }
        public long Value { get; private set; }

        #endregion

        #region Constructors

        public Bandwidth(string bandwidthType, long value) {
            this.BandwidthType = bandwidthType;
            this.Value = value;
        }

        #endregion

        #region Methods

        public override string ToString() {
            var b = new StringBuilder();
            b.Append("b=");
            b.Append(this.BandwidthType);
            b.Append(":");
            b.Append(this.Value.ToString());
            return b.ToString();
        }

        /// <summary>
        /// "b=AS:256" gives type "AS" and value 256. The first two characters are dropped
        /// unchecked, only the first two colon-separated tokens are used, and a line without a
        /// colon throws IndexOutOfRangeException at tokens[1].
        /// </summary>
        public static Bandwidth Parse(string s) {
            s = s.Substring(2);

            var tokens = s.Split(':');
            var bandwidthType = tokens[0];
            var value = ParseAssistant.ParseLongValue(tokens[1]);

            return new Bandwidth(bandwidthType, value);
        }

        #endregion

    }

}
