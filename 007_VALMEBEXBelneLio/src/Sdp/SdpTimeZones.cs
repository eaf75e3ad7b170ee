/*
 * Keeps an ordered list of time zone entries and converts it to and from an SDP "z=" line. Parse
 * reads the tokens after the header two at a time and hands each pair to TimeZone.Parse. ToString
 * writes each entry, preceded by a space, after the header.
 */
namespace VALMEBEX.BelneLio.Sdp {
	using System;
	using System.Text;

	public class TimeZones {
		/// <summary>
		/// Returns a new array each time, so changing it does not change the stored list.
		/// </summary>
		public TimeZone[] Values {
			get {
				return _Values.ToArray ();
			}
		}
		private System.Collections.Generic.List<TimeZone> _Values = new System.Collections.Generic.List<TimeZone> ();

		/// <summary>
		/// Copies the given entries into the list; later adds and removes change only this object.
		/// </summary>
		public TimeZones (TimeZone[] values) {
			if (values == null) {
				throw new System.Exception ("timeZones cannot be null.");
			}
			_Values.AddRange (values);
		}

		public void AddTimeZone (TimeZone value) {
			_Values.Add (value);
		}

		public bool RemoveTimeZone (TimeZone value) {
			return _Values.Remove (value);
		}

		public override string ToString () {
			var bld = new StringBuilder ();

			// append "z="
			bld.Append ("z=");

			// append timezones
			foreach (var timeZone in Values) {
				bld.Append (" ");
				bld.Append (timeZone.ToString ());
			}

			// return
			return bld.ToString ().Trim ();
		}

		/// <summary>
		/// Drops the first two characters, assumed to be "z=", then pairs tokens. For example,
		/// "z=100 -1h 200 0" yields the pairs "100 -1h" and "200 0", the first from the constructor
		/// and the second from the loop starting at index 2.
		/// </summary>
		public static TimeZones Parse (string s) {
			// take off the header
			s = s.Substring (2);

			// split the string
			var parts = s.Split (' ');

			// grab the first value
			var timeZones = new TimeZones (new TimeZone[] {
				TimeZone.Parse (string.Join (" ", StringAssistant.SubArray (parts, 0, 2)))
			});

			// grab all subsequent values
			for (var i = 2; i < parts.Length; i += 2) {
				timeZones.AddTimeZone (TimeZone.Parse (string.Join (" ", StringAssistant.SubArray (parts, i, 2))));
			}

			// done
			return timeZones;
		}
	}
}
