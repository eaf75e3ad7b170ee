/*
 * Holds an elliptic-curve private key with version, private key bytes, optional curve parameters
 * and optional public key. It converts these to and from an ASN.1 sequence in which the optional
 * parts sit under explicit context tags 0 and 1. The public key bytes pass through ECPoint, so the
 * 0x04 marker is added on encode and removed on decode.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio.X509 {
	internal class ECPrivateKey {

		public int Version { get; set; }

		public byte[] PrivateKey { get; set; }

		public ECParameters Parameters { get; set; }

		public byte[] PublicKey { get; set; }

		public ECPrivateKey() {
			Version = 1;
		}

		public ECPrivateKey(byte[] privateKey, ECParameters parameters, byte[] publicKey) : this() {
			PrivateKey = privateKey;
			Parameters = parameters;
			PublicKey = publicKey;
		}

		public Asn1.Sequence ToAsn1() {
			var values = new List<Asn1.Any>();
			values.Add(new Asn1.Integer(Version));
			values.Add(new Asn1.OctetString(PrivateKey));
			if (Parameters != null) {
				values.Add(Asn1.Explicit<Asn1.Any>.Wrap<Asn1.Any>(0, Parameters.ToAsn1()));
			}
			if (PublicKey != null) {
				// The bit string content is the ECPoint encoding, so 64 coordinate bytes become 65
				// bytes starting with 0x04.
				values.Add(Asn1.Explicit<Asn1.BitString>.Wrap<Asn1.BitString>(1, new Asn1.BitString(new ECPoint(PublicKey).ToAsn1().ValueBytes)));
			}
			return new Asn1.Sequence(values.ToArray());
		}

		public static ECPrivateKey FromAsn1(Asn1.Any any) {
			var sequence = any as Asn1.Sequence;
			if (sequence == null) {
				return null;
			}
			if (sequence.Values.Length < 2) {
				return null;
			}
			var privateKey = new ECPrivateKey();
			var sequenceIndex = 0;
			privateKey.Version = (int)((Asn1.Integer)sequence.Values[sequenceIndex++]).LongValue;
			privateKey.PrivateKey = ((Asn1.OctetString)sequence.Values[sequenceIndex++]).ValueBytes;
			// Optional fields are matched by tag, so their order does not matter, and tags other
			// than 0 and 1 are skipped.
			while (sequence.Values.Length > sequenceIndex) {
				var tag = -1;
				var any2 = Asn1.Unknown.Unwrap(sequence.Values[sequenceIndex++], out tag);
				if (tag == 0) {
					privateKey.Parameters = ECParameters.FromAsn1(any2);
				}
				else if (tag == 1) {
					// The bit string content is rewrapped as an octet string so ECPoint.FromAsn1
					// can strip the 0x04 marker.
					privateKey.PublicKey = ECPoint.FromAsn1(new Asn1.OctetString(((Asn1.BitString)any2).ValueBytes)).Value;
				}
			}
			return privateKey;
		}
	}
}
