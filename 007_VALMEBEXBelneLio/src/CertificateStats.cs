/*
 * Holds a certificate's fingerprint, fingerprint algorithm and base-64 text as stats, and converts
 * them to and from JSON. The static ToJson and FromJson hand JsonSerializer lambdas that call the
 * protected SerializeProperties and DeserializeProperties hooks. Each hook handles the BaseStats
 * keys first and then its own, all in one flat dictionary from key to JSON text. The array helpers
 * reuse the single-object methods, and IsEquivalent compares the three certificate strings.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>Provides information about a certificate used by your app, implementation, or the browser API underneath.</summary>
	public class CertificateStats : BaseStats, IEquivalent<CertificateStats>
	{
		/// <summary>Gets the fingerprint for the certificate.</summary>
		public string Fingerprint { get; internal set; }
		/// <summary>Gets the hash algorithm used to generate the fingerprint.</summary>
		public string FingerprintAlgorithm { get; internal set; }
		/// <summary>Base-64 encoded certificate.</summary>
		public string CertificateBase64 { get; internal set; }

		public string ToJson()
		{
			return ToJson(this);
		}
		public static string ToJson(CertificateStats certificate)
		{
			// The lambda is declared inside the class, so it can reach the protected
			// SerializeProperties, which JsonSerializer could not call on its own.
			return JsonSerializer.SerializeObject(certificate, (obj, jsonObject) =>
			{
				obj.SerializeProperties(jsonObject);
			});
		}
		public static CertificateStats FromJson(string certificateJson)
		{
			return JsonSerializer.DeserializeObject(certificateJson, () =>
			{
				// Builds the empty instance that each parsed key is then written into; a property
				// whose key is absent keeps its null default.
				return new CertificateStats();
			}, (obj, key, valueJson) =>
			{
				obj.DeserializeProperties(key, valueJson);
			});
		}
		public static string ToJsonArray(CertificateStats[] certificates)
		{
			return JsonSerializer.SerializeObjectArray(certificates, ToJson);
		}
		public static CertificateStats[] FromJsonArray(string certificatesJson)
		{
			var list = JsonSerializer.DeserializeObjectArray(certificatesJson, FromJson);
			// A null list from the serializer is passed on as null, not turned into an empty
			// array.
			return list == null ? null : list.ToArray();
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			// Base keys go into the dictionary first. Null certificate fields write no key, and
			// FromJson then leaves them null, so nulls survive a round trip.
			base.SerializeProperties(jsonObject);
			if (Fingerprint != null)
			{
				jsonObject["fingerprint"] = JsonSerializer.SerializeString(Fingerprint);
			}
			if (FingerprintAlgorithm != null)
			{
				jsonObject["fingerprintAlgorithm"] = JsonSerializer.SerializeString(FingerprintAlgorithm);
			}
			if (CertificateBase64 != null)
			{
				jsonObject["certificateBase64"] = JsonSerializer.SerializeString(CertificateBase64);
			}
		}
		protected override void DeserializeProperties(string key, string valueJson)
		{
			// Every key is offered to the base class first; keys this switch does not name are
			// ignored here.
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "fingerprint":
					Fingerprint = JsonSerializer.DeserializeString(valueJson);
					break;
				case "fingerprintAlgorithm":
					FingerprintAlgorithm = JsonSerializer.DeserializeString(valueJson);
					break;
				case "certificateBase64":
					CertificateBase64 = JsonSerializer.DeserializeString(valueJson);
					break;
			}
		}

		/// <summary>Determines whether this instance is equivalent to the specified other instance.</summary>
		/// <param name="instance">The other instance.</param>
		/// <returns><c>true</c> if the instances are equivalent; otherwise <c>false</c>.</returns>
		public bool IsEquivalent(CertificateStats instance)
		{
			// String != compares contents, so separate instances with equal texts match, and two
			// nulls match too. Only these three properties are checked, not the inherited ones.
			if (instance == null)
			{
				return false;
			}
			else if (instance.Fingerprint != Fingerprint)
			{
				return false;
			}
			else if (instance.FingerprintAlgorithm != FingerprintAlgorithm)
			{
				return false;
			}
			else if (instance.CertificateBase64 != CertificateBase64)
			{
				return false;
			}
			return true;
		}
	}
}
