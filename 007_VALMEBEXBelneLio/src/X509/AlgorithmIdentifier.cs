/*
 * Models an X.509 algorithm identifier as an object identifier held in a long array, plus optional
 * parameters kept as already-encoded ASN.1 bytes. Static factories build the common RSA, DSA and
 * ECDSA forms, and the equality helpers compare the identifier, the parameters, or both. ToAsn1
 * re-parses the stored parameter bytes into an ASN.1 value and wraps everything in a sequence.
 * FromAsn1 does the reverse, so parameters round-trip as raw encodings rather than typed objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.X509 {
	internal class AlgorithmIdentifier {

		public static AlgorithmIdentifier GetRsa() {
			// RSA keys carry an encoded ASN.1 NULL as parameters, so the encoded sequence has two
			// elements rather than one.
			return new AlgorithmIdentifier(PublicKeyAlgorithm.RsaEncryption, new Asn1.Null().GetBytes());
		}

		public static AlgorithmIdentifier GetEcdsa(ECParameters parameters) {
			// Elliptic-curve keys store the encoded curve parameters, which are a named-curve OID,
			// an explicit sequence or NULL depending on which ECParameters fields are set.
			return new AlgorithmIdentifier(PublicKeyAlgorithm.EcPublicKey, parameters.ToAsn1().GetBytes());
		}

		/// <summary>
		/// Every RSA signature property builds a new instance with an encoded NULL parameter on
		/// each read, so a caller may modify the returned object without affecting later reads.
		/// </summary>
		public static AlgorithmIdentifier Md2WithRsaEncryption { get { return new AlgorithmIdentifier(SignatureAlgorithm.Md2WithRsaEncryption, new Asn1.Null().GetBytes()); } }

		public static AlgorithmIdentifier Md5WithRsaEncryption { get { return new AlgorithmIdentifier(SignatureAlgorithm.Md5WithRsaEncryption, new Asn1.Null().GetBytes()); } }

		public static AlgorithmIdentifier Sha1WithRsaEncryption { get { return new AlgorithmIdentifier(SignatureAlgorithm.Sha1WithRsaEncryption, new Asn1.Null().GetBytes()); } }

		public static AlgorithmIdentifier Sha256WithRsaEncryption { get { return new AlgorithmIdentifier(SignatureAlgorithm.Sha256WithRsaEncryption, new Asn1.Null().GetBytes()); } }

		public static AlgorithmIdentifier Sha384WithRsaEncryption { get { return new AlgorithmIdentifier(SignatureAlgorithm.Sha384WithRsaEncryption, new Asn1.Null().GetBytes()); } }

		public static AlgorithmIdentifier Sha512WithRsaEncryption { get { return new AlgorithmIdentifier(SignatureAlgorithm.Sha512WithRsaEncryption, new Asn1.Null().GetBytes()); } }

		/// <summary>
		/// DSA and ECDSA identifiers have null Parameters, so ToAsn1 emits a one-element sequence
		/// with no parameters field.
		/// </summary>
		public static AlgorithmIdentifier DsaWithSha1 { get { return new AlgorithmIdentifier(SignatureAlgorithm.DsaWithSha1); } }

		public static AlgorithmIdentifier DsaWithSha224 { get { return new AlgorithmIdentifier(SignatureAlgorithm.DsaWithSha224); } }

		public static AlgorithmIdentifier DsaWithSha256 { get { return new AlgorithmIdentifier(SignatureAlgorithm.DsaWithSha256); } }

		public static AlgorithmIdentifier EcdsaWithSha224 { get { return new AlgorithmIdentifier(SignatureAlgorithm.EcdsaWithSha224); } }

		public static AlgorithmIdentifier EcdsaWithSha256 { get { return new AlgorithmIdentifier(SignatureAlgorithm.EcdsaWithSha256); } }

		public static AlgorithmIdentifier EcdsaWithSha384 { get { return new AlgorithmIdentifier(SignatureAlgorithm.EcdsaWithSha384); } }

		public static AlgorithmIdentifier EcdsaWithSha512 { get { return new AlgorithmIdentifier(SignatureAlgorithm.EcdsaWithSha512); } }

		public long[] Algorithm { get; set; }

		public byte[] Parameters { get; set; }

		public AlgorithmIdentifier() {
		}

		public AlgorithmIdentifier(long[] algorithm) : this(algorithm, null) {
		}

		public AlgorithmIdentifier(long[] algorithm, byte[] parameters) {
			Algorithm = algorithm;
			Parameters = parameters;
		}

		/// <summary>
		/// Compares only the object identifiers; two null identifiers count as equal, one null and
		/// one not as unequal. For example, an RSA identifier with a NULL parameter and one without
		/// parameters are equal here but not under AreEqual.
		/// </summary>
		public static bool AlgorithmsAreEqual(AlgorithmIdentifier ai1, AlgorithmIdentifier ai2) {
			if ((ai1 == null) != (ai2 == null)) {
				return false;
			}
			if (ai1 == null) {
				return true;
			}
			return Asn1.ObjectIdentifier.AreEqual(ai1.Algorithm, ai2.Algorithm);
		}

		/// <summary>
		/// Applies the same null checks first to the identifiers and then to the Parameters arrays,
		/// then compares the encoded bytes one by one, so absent parameters only match absent
		/// parameters.
		/// </summary>
		public static bool ParametersAreEqual(AlgorithmIdentifier ai1, AlgorithmIdentifier ai2) {
			if ((ai1 == null) != (ai2 == null)) {
				return false;
			}
			if (ai1 == null) {
				return true;
			}
			if ((ai1.Parameters == null) != (ai2.Parameters == null)) {
				return false;
			}
			if (ai1.Parameters == null) {
				return true;
			}
			if (ai1.Parameters.Length != ai2.Parameters.Length) {
				return false;
			}
			for (var x = 0; x < ai1.Parameters.Length; x++) {
				if (ai1.Parameters[x] != ai2.Parameters[x]) {
					return false;
				}
			}
			return true;
		}

		public static bool AreEqual(AlgorithmIdentifier ai1, AlgorithmIdentifier ai2) {
			return AlgorithmsAreEqual(ai1, ai2) && ParametersAreEqual(ai1, ai2);
		}

		// algorithm				OBJECT IDENTIFIER,
		// parameters				ANY DEFINED BY algorithm OPTIONAL
		public Asn1.Sequence ToAsn1() {
			// The OID always comes first, and parameters are appended only when present, giving
			// one or two elements.
			var values = new List<Asn1.Any>();
			values.Add(new Asn1.ObjectIdentifier(Algorithm));
			if (Parameters != null) {
				values.Add(Asn1.Any.ParseBytes(Parameters));
			}
			return new Asn1.Sequence(values.ToArray());
		}

		/// <summary>
		/// Returns null when the input is not a sequence or is empty; the first element must be an
		/// object identifier or the cast throws, and any element after the second is ignored.
		/// </summary>
		public static AlgorithmIdentifier FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			if (sequence.Values.Length < 1) {
				return null;
			}
			var algorithmIdentifier = new AlgorithmIdentifier();
			algorithmIdentifier.Algorithm = ((Asn1.ObjectIdentifier)sequence.Values[0]).Values;
			if (sequence.Values.Length > 1) {
				// Parameters are kept as their encoded bytes, which is the form ToAsn1 parses
				// again.
				algorithmIdentifier.Parameters = sequence.Values[1].GetBytes();
			}
			return algorithmIdentifier;
		}
	}
}
