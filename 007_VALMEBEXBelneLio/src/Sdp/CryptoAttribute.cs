using System;
using System.Collections.Generic;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp {
	/// <summary>
	/// Represents an SDP attribute "a=crypto".
	/// </summary>
	public class CryptoAttribute : Attribute {
		/// <summary>
		/// The SDP tag.
		/// </summary>
		public int Tag { get; set; }

		/// <summary>
		/// The cryptographic suite.
		/// </summary>
		public string CryptoSuite { get; private set; }

		/// <summary>
		/// A map of key method types to values.
		/// </summary>
		public Dictionary<string, string> KeyParams { get; private set; }

		/// <summary>
		/// A list of session parameters.
		/// </summary>
		public List<string> SessionParams { get; private set; }

		private CryptoAttribute() {
			AttributeType = VALMEBEX.BelneLio.Sdp.AttributeType.CryptoAttribute;
			MultiplexingCategory = AttributeCategory.Transport;
		}

		/// <summary>
		/// Creates an instance of this class.
		/// </summary>
		/// <param name="tag">The SDP tag.</param>
		/// <param name="cryptoSuite">The cryptographic suite.</param>
		public CryptoAttribute(int tag, string cryptoSuite)
			: this() {
			Tag = tag;
			CryptoSuite = cryptoSuite;
			KeyParams = new Dictionary<string, string>();
			SessionParams = new List<string>();
		}

		/// <summary>
		/// Creates an instance of this class from a value.
		/// </summary>
		/// <param name="value">A value.</param>
		public static CryptoAttribute FromAttributeValue(string value) {
			// Expects "tag suite keyparams [sessionparams...]", so the value needs at least two
			// spaces before the key parameters. For example, "1 AES_CM_128_HMAC_SHA1_80
			// inline:abc|2^20|1:4 UNENCRYPTED_SRTP" gives tag 1, key param inline = "abc|2^20|1:4"
			// and one session parameter.
			int i = value.IndexOf(" ");
			int tag = ParseAssistant.ParseIntegerValue(value.Substring(0, i));
			value = value.Substring(i + 1);

			i = value.IndexOf(" ");
			string cryptoSuite = value.Substring(0, i);
			value = value.Substring(i + 1);

			Dictionary<string, string> keyParams = new Dictionary<string, string>();
			List<string> sessionParams = new List<string>();

			i = value.IndexOf(" ");
			if (i == -1) {
				// There are no session parameters. The key parameters will be in the remaining value and
				// will need to be split by ';'.
				foreach (string keyParam in value.Split(';')) {
					// Splits at the first colon only, so values may contain colons. Entries
					// without a colon are dropped, and a repeated method keeps its last value.
					int j = keyParam.IndexOf(":");
					if (j != -1) {
						string keyMethod = keyParam.Substring(0, j);
						string keyValue = keyParam.Substring(j + 1);
						keyParams[keyMethod] = keyValue;
					}
				}
			}
			else {
				// There are session parameters. The key parameters will be after the first space.
				foreach (string keyParam in value.Substring(0, i).Split(';')) {
					int j = keyParam.IndexOf(":");
					if (j != -1) {
						keyParams[keyParam.Substring(0, j)] = keyParam.Substring(j + 1);
					}
				}
				value = value.Substring(i + 1);

				// Split the remaining value by spaces to get the session parameters.
				foreach (string sessionParam in value.Split(' ')) {
					sessionParams.Add(sessionParam);
				}
			}

			return new CryptoAttribute() { Tag = tag, CryptoSuite = cryptoSuite, KeyParams = keyParams, SessionParams = sessionParams };
		}

		public DataBuffer GetKey() {
			if (CryptoSuite == Sdp.CryptoSuite.AesCM128HmacSha180 ||
				CryptoSuite == Sdp.CryptoSuite.AesCm128HmacSha132) {
				// Throws if there is no inline key parameter. Only the two AES suites are handled;
				// any other suite throws below.
				string inlineString = KeyParams[CryptoKeyMethod.Inline];
				// If there is a life time and/or MKI, discard it.
				int i = inlineString.IndexOf("|");
				if (i != -1) {
					inlineString = inlineString.Substring(0, i);
				}
				byte[] inline = Base64.Decode(inlineString);
				// The inline material is 30 bytes: a 16-byte key followed by a 14-byte salt.
				if (inline.Length != 30) {
					throw new System.Exception("Unexpected key/salt length.");
				}
				return DataBuffer.Wrap(BitAssistant.SubArray(inline, 0, 16));
			}
			else {
				throw new System.Exception(string.Format("Unrecognized crypto-suite: {0}.", CryptoSuite));
			}
		}

		public DataBuffer GetSalt() {
			if (CryptoSuite == Sdp.CryptoSuite.AesCM128HmacSha180 ||
				CryptoSuite == Sdp.CryptoSuite.AesCm128HmacSha132) {
				string inlineString = KeyParams[CryptoKeyMethod.Inline];
				// If there is a life time and/or MKI, discard it.
				int i = inlineString.IndexOf("|");
				if (i != -1) {
					inlineString = inlineString.Substring(0, i);
				}
				byte[] inline = Base64.Decode(inlineString);
				if (inline.Length != 30) {
					throw new System.Exception("Unexpected key/salt length.");
				}
				// Bytes 16 to 29 of the 30-byte inline value.
				return DataBuffer.Wrap(BitAssistant.SubArray(inline, 16, 14));
			}
			else {
				throw new System.Exception(string.Format("Unrecognized crypto-suite: {0}.", CryptoSuite));
			}
		}

		/// <summary>
		/// Writes key then salt as one base64 inline value, replacing any earlier one along with
		/// its lifetime and MKI. No lengths are checked, but GetKey and GetSalt accept only 16 + 14
		/// bytes.
		/// </summary>
		public CryptoAttribute SetKeySalt(byte[] key, byte[] salt) {
			byte[] inline = new byte[key.Length + salt.Length];
			for (int i = 0; i < key.Length; i++) {
				inline[i] = key[i];
			}
			for (int i = 0; i < salt.Length; i++) {
				inline[key.Length + i] = salt[i];
			}

			KeyParams[CryptoKeyMethod.Inline] = Base64.Encode(inline);

			return this;
		}

		protected override string GetAttributeValue() {
			StringBuilder b = new StringBuilder();
			b.Append(Tag.ToString());
			b.Append(" ");
			b.Append(CryptoSuite);
			// Each key parameter is written as its own space-separated "method:value" token.
			foreach (string keyMethod in KeyParams.Keys) {
				b.Append(" ");
				b.Append(keyMethod);
				b.Append(":");
				b.Append(KeyParams[keyMethod]);
			}
			foreach (string sessionParam in SessionParams) {
				b.Append(" ");
				b.Append(sessionParam);
			}
			return b.ToString();
		}
	}
}
