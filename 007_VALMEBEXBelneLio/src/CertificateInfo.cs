/*
 * Holds a certificate's fingerprint, fingerprint algorithm and base64 text, and serializes them to
 * and from JSON through the JsonSerializer callbacks. The internal constructor builds an instance
 * from the current CertificateStats sample. When an earlier sample exists, each value is produced
 * by Info.ProcessString from the current and previous values. Unlike the stats classes, the
 * properties have public setters.
 */
using System.Collections.Generic;
using JsonObject = System.Collections.Generic.Dictionary<string, string>;

namespace VALMEBEX.BelneLio
{
    public class CertificateInfo : Info
    {
        public string Fingerprint { get; set; }
        public string FingerprintAlgorithm { get; set; }
        public string Base64 { get; set; }

        /// <summary>
        /// The FromJson factory uses this constructor, so every property starts as null until its
        /// key is read.
        /// </summary>
        public CertificateInfo()
        {}

        /// <summary>
        /// A null lastStats means this is the first sample, and the raw values are copied directly.
        /// stats is read in both branches, so it must not be null.
        /// </summary>
        internal CertificateInfo(CertificateStats stats, CertificateStats lastStats)
        {
            var firstStats = lastStats == null;

            Fingerprint = firstStats ? stats.Fingerprint : Info.ProcessString(stats.Fingerprint, lastStats.Fingerprint);
            FingerprintAlgorithm = firstStats ? stats.FingerprintAlgorithm : Info.ProcessString(stats.FingerprintAlgorithm, lastStats.FingerprintAlgorithm);
            // The stats property CertificateBase64 becomes Base64 here and is written under the
            // "base64" key.
            Base64 = firstStats ? stats.CertificateBase64 : Info.ProcessString(stats.CertificateBase64, lastStats.CertificateBase64);
        }

        public string ToJson()
        {
            return ToJson(this);
        }

        public static string ToJson(CertificateInfo instance)
        {
            return JsonSerializer.SerializeObject(instance, delegate (CertificateInfo obj, JsonObject jsonObject)
            {
                obj.SerializeProperties(jsonObject);
            });
        }

        public static CertificateInfo FromJson(string instanceJson)
        {
            return JsonSerializer.DeserializeObject(instanceJson, () => new CertificateInfo(), delegate (CertificateInfo obj, string key, string valueJson)
            {
                obj.DeserializeProperties(key, valueJson);
            });
        }

        public static string ToJsonArray(CertificateInfo[] array)
        {
            return JsonSerializer.SerializeObjectArray(array, ToJson);
        }

        public static CertificateInfo[] FromJsonArray(string arrayJson)
        {
            List<CertificateInfo> list = JsonSerializer.DeserializeObjectArray(arrayJson, FromJson);

            if (list == null)
            {
                return null;
            }

            return list.ToArray();
        }

        /// <summary>
        /// Each of the three keys is written only when its value is non-null, so a default instance
        /// adds no keys beyond those from the base class.
        /// </summary>
        protected override void SerializeProperties(JsonObject jsonObject)
        {
            base.SerializeProperties(jsonObject);

            if (Fingerprint != null)
            {
                jsonObject["fingerprint"] = JsonSerializer.SerializeString(Fingerprint);
            }

            if (FingerprintAlgorithm != null)
            {
                jsonObject["fingerprintAlgorithm"] = JsonSerializer.SerializeString(FingerprintAlgorithm);
            }

            if (Base64 != null)
            {
                jsonObject["base64"] = JsonSerializer.SerializeString(Base64);
            }
        }

        /// <summary>
        /// The base sees every key first. Keys other than these three are ignored here, and the
        /// matching properties stay null.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);

            switch (key)
            {
                case "fingerprint":
                    Fingerprint = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "fingerprintAlgorithm":
                    FingerprintAlgorithm = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "base64":
                    Base64 = JsonSerializer.DeserializeString(valueJson);
                    break;
            }
        }
    }
}
