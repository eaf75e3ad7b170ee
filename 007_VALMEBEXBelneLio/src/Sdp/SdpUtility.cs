/*
 * Splits text at newline characters into trimmed lines, dropping blank ones; trimming also strips
 * a trailing carriage return.
 */
namespace VALMEBEX.BelneLio.Sdp {
	using System;

	class Utility {
		public static string[] SplitAndClean (string s) {
			var lines = new System.Collections.Generic.List<string> (s.Split ('\n'));

			for (var i = 0; i < lines.Count; i++) {
				lines [i] = lines [i].Trim ();

				if (string.IsNullOrEmpty (lines [i])) {
					lines.RemoveAt (i);
					// Step back so the line that shifted into index i still gets checked.
					i--;
				}
			}

			return lines.ToArray ();
		}
	}
}
