/*
 * Supplies MD5, SHA-1, SHA-256 and AES instances, choosing between two implementations by
 * Platform.Instance.UseFipsAlgorithms. The HMAC factories do not branch on that flag, except that
 * HmacMd5 throws when it is set. Each call creates a new instance, which the caller owns and must
 * dispose.
 */
using Org.BouncyCastle.Asn1.Pkcs;
using Org.BouncyCastle.Asn1.X509;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Crypto.Encodings;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Prng;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Math;
using Org.BouncyCastle.Utilities;
using Org.BouncyCastle.X509.Extension;
using Org.BouncyCastle.Security.Certificates;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using Org.BouncyCastle.Asn1;
using Org.BouncyCastle.Crypto.Agreement.Srp;
using Org.BouncyCastle.Crypto.Operators;
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;   

namespace VALMEBEX.BelneLio
{
    [CLSCompliant(false)]
    internal static class Crypto
    {
        internal static HashAlgorithm Md5HashAlgorithm()
        {
            if (Platform.Instance.UseFipsAlgorithms)
            {
                // When the flag is set, MD5Managed is used in place of MD5.Create().
                return new MD5Managed();
            }
            else
            {
                return MD5.Create();
            }
        }

        internal static HashAlgorithm Sha1HashAlgorithm()
        {
            if (Platform.Instance.UseFipsAlgorithms)
            {
                // With the flag set, this method and the next two construct the
                // CryptoServiceProvider types directly; otherwise the factory Create methods
                // choose the implementation.
                return new SHA1CryptoServiceProvider();
            }
            else
            {
                return SHA1.Create();
            }
        }

        internal static HashAlgorithm Sha256HashAlgorithm()
        {
            if (Platform.Instance.UseFipsAlgorithms)
            {
                return new SHA256CryptoServiceProvider();
            }
            else
            {
                return SHA256.Create();
            }
        }

        internal static SymmetricAlgorithm Aes()
        {
            if (Platform.Instance.UseFipsAlgorithms)
            {
                return new AesCryptoServiceProvider();
            }
            else
            {
                return System.Security.Cryptography.Aes.Create();
            }
        }

        internal static HMAC HmacMd5(byte[] key)
        {
            if (Platform.Instance.UseFipsAlgorithms)
            {
                // Fails before any object is created, so callers that need HMAC-MD5 must handle
                // this exception when the FIPS flag is on.
                throw new InvalidOperationException("HMAC-MD5 is not part of the Windows Platform FIPS validated cryptographic algorithms.");
            }
            return new HMACMD5(key);
        }

        internal static HMAC HmacSha1(byte[] key)
        {
            // The key goes straight to the HMACSHA1 constructor; the FIPS flag has no effect on
            // this choice or on HmacSha256.
            return new HMACSHA1(key);
        }

        internal static HMAC HmacSha256(byte[] key)
        {
            return new HMACSHA256(key);
        }
    }
}
