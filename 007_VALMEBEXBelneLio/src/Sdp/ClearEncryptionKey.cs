/*
 * Holds an encryption key as plain text, stored unmodified; GetMethodAndValue prefixes it with
 * "clear:", so key "abc" renders as "clear:abc". Null is rejected in the constructor.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.Sdp {
    public class ClearEncryptionKey : EncryptionKey {
    
        #region Properties

        public string EncryptionKey { get; private set; }

        #endregion

        #region Constructors

        public ClearEncryptionKey(string encryptionKey) {
            if (encryptionKey == null) {
                throw new Exception("encryptionKey cannot be null.");
            }

            this.EncryptionKey = encryptionKey;
        }

        #endregion

        #region Methods

        internal override string GetMethodAndValue() {
            var b = new StringBuilder();
            b.Append("clear:");
            b.Append(this.EncryptionKey);
            return b.ToString();
        }

        #endregion

    }

}
