/*
 * Models the to-be-signed part of an X.509 certificate and converts it to and from an ASN.1
 * SEQUENCE. FromAsn1 reads an optional explicit version, then six required fields in fixed order,
 * then scans the remaining context-tagged fields. ToAsn1 writes them back in the same order,
 * leaving out the version when it is v1 and any optional field that is unset. SourceAsn keeps the
 * parsed input when that input carries its source bytes.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.X509 {
	// see RFC 5280 4.1
	internal class TbsCertificate {

		/// <summary>
		/// The version constants are encoded values, one less than the version number, so v3 is 2.
		/// </summary>
		public static int Version1 { get { return 0; } }

		public static int Version2 { get { return 1; } }

		public static int Version3 { get { return 2; } }

		public int Version { get; set; }

		public byte[] SerialNumber { get; set; }

		public AlgorithmIdentifier SignatureAlgorithm { get; set; }

		public X501.Name Issuer { get; set; }

		public Validity Validity { get; set; }

		public X501.Name Subject { get; set; }

		public SubjectPublicKeyInfo SubjectPublicKeyInfo { get; set; }

		public byte[] IssuerUniqueId { get; set; }

		public byte[] SubjectUniqueId { get; set; }

		public Extensions Extensions { get; set; }

		// the parsed ASN.1 this instance was read from (its SourceData holds the signed bytes), if any
		public Asn1.Any SourceAsn { get; set; }

		// version				[0] EXPLICIT Version DEFAULT v1,
		// serialNumber			CertificateSerialNumber,
		// signature			AlgorithmIdentifier,
		// issuer				Name,
		// validity				Validity,
		// subject				Name,
		// subjectPublicKeyInfo	SubjectPublicKeyInfo,
		// issuerUniqueID		[1] IMPLICIT UniqueIdentifier OPTIONAL,
		// subjectUniqueID		[2] IMPLICIT UniqueIdentifier OPTIONAL,
		// extensions			[3] EXPLICIT Extensions OPTIONAL
		public Asn1.Sequence ToAsn1() {
			var values = new List<Asn1.Any>();
			// v1 is the DEFAULT and is left out; v2 or v3 goes in a [0] explicit tag.
			if (Version != Version1) {
				values.Add(Asn1.Explicit<Asn1.Integer>.Wrap<Asn1.Integer>(0, new Asn1.Integer(Version)));
			}
			values.Add(new Asn1.Integer(SerialNumber));
			values.Add(SignatureAlgorithm.ToAsn1());
			values.Add(Issuer.ToAsn1());
			values.Add(Validity.ToAsn1());
			values.Add(Subject.ToAsn1());
			values.Add(SubjectPublicKeyInfo.ToAsn1());
			// Unique ids are written only when set, as [1] and [2] implicit bit strings.
			if (IssuerUniqueId != null) {
				values.Add(Asn1.Implicit<Asn1.BitString>.Wrap<Asn1.BitString>(1, new Asn1.BitString(IssuerUniqueId)));
			}
			if (SubjectUniqueId != null) {
				values.Add(Asn1.Implicit<Asn1.BitString>.Wrap<Asn1.BitString>(2, new Asn1.BitString(SubjectUniqueId)));
			}
			// Extensions go in a [3] explicit tag only when there is at least one; a null or empty
			// list leaves the field out.
			if (Extensions != null && Extensions.Values != null && Extensions.Values.Length > 0) {
				values.Add(Asn1.Explicit<Asn1.Sequence>.Wrap<Asn1.Sequence>(3, Extensions.ToAsn1()));
			}
			return new Asn1.Sequence(values.ToArray());
		}

		public static TbsCertificate FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			var values = sequence.Values;
			var index = 0;
			var tbs = new TbsCertificate();
			// The input is kept only when it carries SourceData.
			if (any.SourceData != null) {
				tbs.SourceAsn = any;
			}

			var tag = -1;
			if (index < values.Length) {
				// The first element is unwrapped to read its tag. Unless the tag is 0, the element
				// is left for the serial number and the version defaults to v1.
				var inner = Asn1.Unknown.Unwrap(values[index], out tag);
				if (tag == 0) {
					var version = inner as Asn1.Integer;
					// A [0] tag that does not hold an INTEGER rejects the whole structure.
					if (version == null) {
						return null;
					}
					tbs.Version = (int)version.LongValue;
					index++;
				} else {
					tbs.Version = Version1;
				}
			}

			// Six required fields must follow. An input with the version element needs at least
			// seven elements, and one without needs six.
			if (values.Length < index + 6) {
				return null;
			}

			var serialNumber = values[index++] as Asn1.Integer;
			if (serialNumber == null) {
				return null;
			}
			tbs.SerialNumber = serialNumber.Value;
			tbs.SignatureAlgorithm = AlgorithmIdentifier.FromAsn1(values[index++]);
			tbs.Issuer = X501.Name.FromAsn1(values[index++]);
			tbs.Validity = Validity.FromAsn1(values[index++]);
			tbs.Subject = X501.Name.FromAsn1(values[index++]);
			tbs.SubjectPublicKeyInfo = SubjectPublicKeyInfo.FromAsn1(values[index++]);
			// Only the algorithm and the public key info are checked for null; issuer, validity
			// and subject are kept as returned.
			if (tbs.SignatureAlgorithm == null || tbs.SubjectPublicKeyInfo == null) {
				return null;
			}

			while (index < values.Length) {
				// Trailing elements that are not context-tagged are skipped, as are tags other
				// than 1, 2 and 3. A repeated tag overwrites the earlier value.
				var unknown = values[index++] as Asn1.Unknown;
				if (unknown == null) {
					continue;
				}
				if (unknown.Tag == 1 || unknown.Tag == 2) {
					// Implicit tags 1 and 2 hold the bit string contents directly; contents that
					// fail to parse leave the id unset.
					var bitString = Asn1.BitString.ParseContents(unknown.GetContents());
					if (bitString != null) {
						if (unknown.Tag == 1) {
							tbs.IssuerUniqueId = bitString.ValueBytes;
						} else {
							tbs.SubjectUniqueId = bitString.ValueBytes;
						}
					}
				} else if (unknown.Tag == 3) {
					// Tag 3 is explicit, so it is unwrapped before Extensions reads it.
					tbs.Extensions = Extensions.FromAsn1(Asn1.Unknown.Unwrap(unknown, out tag));
				}
			}

			return tbs;
		}
	}
}
