/*
 * Represents an encryption key given by a URI, which must not be null. It is written in the
 * method-and-value form "uri:" followed by the URI text.
 */
namespace VALMEBEX.BelneLio.Sdp {
	using System;
	using System.Text;

	public class UriEncryptionKey : EncryptionKey {
		public Uri Uri { get; private set; }

		public UriEncryptionKey (Uri uri)
			: base () {
			if (uri == null) {
				throw new System.Exception ("uri cannot be null.");
			}

			Uri = uri;
		}

		/// <summary>
		/// Built as "uri:" plus Uri.ToString(), so the text after the prefix is whatever that
		/// method returns for the stored URI.
		/// </summary>
		internal override string GetMethodAndValue () {
			var bld = new StringBuilder ();
			bld.Append ("uri:");
			bld.Append (Uri.ToString ());

			return bld.ToString ();
		}
	}
}
