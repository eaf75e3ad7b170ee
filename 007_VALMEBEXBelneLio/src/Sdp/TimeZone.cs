/*
 * Holds one time-zone adjustment pair, an adjustment time and an offset. ToString writes "<time>
 * <offset seconds>", and Parse reads that prefix-free form back.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp
{
    public class TimeZone
    {
        public double AdjustmentTime { get; private set; }

        public TimeSpan Offset { get; private set; }

        public TimeZone(double adjustmentTime, TimeSpan offset)
        {
            AdjustmentTime = adjustmentTime;
            Offset = offset;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append(AdjustmentTime.ToString());
            sb.Append(" ");
            // The offset is written in whole seconds; any fraction is dropped.
            sb.Append(((int)Offset.TotalSeconds).ToString());

            return sb.ToString();
        }

        public static TimeZone Parse(string s)
        {
            // For example, "3730928400 -3600" gives an adjustment time of 3730928400 and an offset
            // of minus one hour.
            string[] parts = s.Split(' ');
            double adjustmentTime = ParseAssistant.ParseDoubleValue(parts[0]);
            TimeSpan offset = new TimeSpan(0, 0, ParseAssistant.ParseIntegerValue(parts[1]));

            return new TimeZone(adjustmentTime, offset);
        }
    }
}
