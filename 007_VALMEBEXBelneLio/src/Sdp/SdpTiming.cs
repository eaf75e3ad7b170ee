/*
 * Holds an SDP "t=" line's start and stop times as doubles and converts it to and from the
 * "t=start stop" text. A zero time is written as the literal "0", and a "0" token is read without
 * calling the parser.
 */
namespace VALMEBEX.BelneLio.Sdp {
	using System;
	using System.Text;

	public class Timing {
		public double StartTime { get; set; }
		public double StopTime { get; set; }

		public Timing () {
			StartTime = 0;
			StopTime = 0;
		}

		public Timing (double startTime, double stopTime) {
			StartTime = startTime;
			StopTime = stopTime;
		}

		/// <summary>
		/// Zero is written as "0" directly; any other value uses double.ToString, so "t=0 0" is the
		/// form when both times are zero.
		/// </summary>
		public override string ToString () {
			var bld = new StringBuilder ();

			bld.Append ("t=");

			if (StartTime != 0d) {
				bld.Append (StartTime.ToString ());
			} else {
				bld.Append ("0");
			}

			bld.Append (" ");

			if (StopTime != 0d) {
				bld.Append (StopTime.ToString ());
			} else {
				bld.Append ("0");
			}

			return bld.ToString ();
		}

		/// <summary>
		/// Drops the two-character "t=" header and reads the first two space-separated tokens; any
		/// further tokens are ignored.
		/// </summary>
		public static Timing Parse (string s) {
			s = s.Substring (2);

			var parts = s.Split (' ');

			double startTime = 0;
			if (parts [0] != "0") {
				startTime = ParseAssistant.ParseDoubleValue (parts [0]);
			}

			double stopTime = 0;
			if (parts [1] != "0") {
				stopTime = ParseAssistant.ParseDoubleValue (parts [1]);
			}

			return new Timing {
				StartTime = startTime,
				StopTime = stopTime
			};
		}
	}
}
