using System;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a specialization for string based hash lookups which compares the
    /// hash code of the string rather than doing a string by string comparison. This
    /// is suitable for tasks where the actual strings are not inherently deducible
    /// or sensitive. It makes lookups run faster at the expense of calculating a
    /// the hash of the string once before the lookup. This is useful when keys are
    /// long or expensive to compare (e.g. URLs, GUIDs) and are fixed or deducible
    /// ahead of time.
    /// </summary>
    public class CustomHashComparer : EqualityComparer<string>
    {
        /// <summary>
        /// Returns a value indicating whether the specified <see cref="System.String"/> objects are equal.
        /// </summary>
        /// <returns><c>True</c> if the specified <see cref="System.String"/>s are equal; otherwise, <c>false</c>.</returns>
        /// <param name="b1"><see cref="System.String"/> 1.</param>
        /// <param name="b2"><see cref="System.String"/> 2.</param>
        public override bool Equals(string b1, string b2) {
            // Equality still compares the whole strings with ordinal ==. Two keys whose hashes
            // collide therefore never count as equal.
            return b1 == b2;
        }

        /// <summary>
        /// Serves as a hash function for a <see cref="System.String"/> object.
        /// </summary>
        /// <returns>A hash code for this instance that is suitable for use in hashing algorithms and data structures such as a hash table.</returns>
        /// <param name="text"><see cref="System.String"/> to get the hash code for.</param>
        public override int GetHashCode(string text) {
            // Null hashes to 0, which is consistent with Equals treating two nulls as equal.
            if (text == null) {
                return 0;
            }

            // Creates a SHA256 instance on every call. The code is the first four bytes of the
            // UTF-8 digest in platform byte order, so it stays the same across processes, whereas
            // string.GetHashCode may be randomized per process.
            using (var sha256 = SHA256.Create()) {
                return BitConverter.ToInt32(sha256.ComputeHash(Encoding.UTF8.GetBytes(text)), 0);
            }
        }
    }
}
