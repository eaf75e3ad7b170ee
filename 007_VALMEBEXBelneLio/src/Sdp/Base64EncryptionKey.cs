/*
 * Holds an encryption key that is already base64-encoded. The string is stored as passed, without
 * decoding or checking, and GetMethodAndValue renders it as "base64:" followed by that string;
 * null is rejected in the constructor.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp {
    public class Base64EncryptionKey : EncryptionKey {
    
        #region Properties

        public string EncodedEncryptionKey { get; private set; }

        #endregion

        #region Constructors

        public Base64EncryptionKey(string encodedEncryptionKey) {
            if (encodedEncryptionKey == null) {
                throw new Exception("encodedEncryptionKey cannot be null.");
            }

            this.EncodedEncryptionKey = encodedEncryptionKey;
        }

        #endregion

        #region Methods

        internal override string GetMethodAndValue() {
            var b = new StringBuilder();
            b.Append("base64:");
            b.Append(this.EncodedEncryptionKey);
            return b.ToString();
        }

        #endregion

    }

}
