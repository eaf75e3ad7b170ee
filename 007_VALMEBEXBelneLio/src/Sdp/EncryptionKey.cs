using System;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents an SDP encryption key "k=" line.
	/// </summary>
	public abstract class EncryptionKey {
		protected EncryptionKey() {
		}

		internal abstract string GetMethodAndValue();

		/// <summary>
		/// Parses a serialized SDP encryption key statement.
		/// </summary>
		/// <param name="s">The value to parse.</param>
		public static EncryptionKey Parse(string s) {
			// The "k=" prefix is removed without being checked, so callers must pass the whole
			// line.
			s = s.Substring("k=".Length);
			int index = s.IndexOf(":");
			string method;
			string value;
			// A method with no colon, such as "prompt", gets a null value.
			if (index == -1) {
				method = s;
				value = null;
			}
			else {
				method = s.Substring(0, index);
				value = s.Substring(index + 1);
			}
			switch (method) {
				case "clear":
				return new ClearEncryptionKey(value);
				case "base64":
				return new Base64EncryptionKey(value);
				case "uri":
				// A malformed URI gives null, just like an unknown method. Callers get null rather
				// than an exception.
				try {
					return new UriEncryptionKey(new System.Uri(value));
				}
				catch (System.Exception) {
					return null;
				}
				case "prompt":
				return new PromptEncryptionKey();
				default:
					return null;
			}
		}

		public override string ToString() {
			return "k=" + GetMethodAndValue();
		}
	}
}
