using System;
using System.Text;
using System.Security.Cryptography.X509Certificates;
using Asn1 = VALMEBEX.BelneLio.Asn1;
using X501 = VALMEBEX.BelneLio.X501;
using X509 = VALMEBEX.BelneLio.X509;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Certificate.
	/// </summary>
	public abstract class Certificate<TCertificate, TFingerprint> where TCertificate : Certificate<TCertificate, TFingerprint> where TFingerprint : Fingerprint {

		internal DataBuffer _Buffer;

		internal Asn1.Sequence _Asn1;

		internal X509.Certificate _X509;

		internal DataBuffer _Md5Fingerprint;

		internal DataBuffer _Sha1Fingerprint;

		internal DataBuffer _Sha256Fingerprint;

		string _IssuerName;
		string _SubjectName;
		DateTime _EffectiveDate;
		DateTime _ExpirationDate;
		byte[] _IssuerUniqueId;
		byte[] _SubjectUniqueId;
		X509.Extensions _Extensions;
		byte[] _SerialNumber;
		X509.AlgorithmIdentifier _SignatureAlgorithm;
		AsymmetricKey _Key;

		/// <summary>
		/// The default name
		/// </summary>
		private const string DefaultName = "BelneLio";

		/// <summary>
		/// The default effective time for a certificate.
		/// </summary>
		private const int DefaultEffectiveSeconds = -10 * SecondsInDay;

		/// <summary>
		/// The default certificate expiration time.
		/// </summary>
		private const int DefaultExpirationSeconds = 10 * SecondsInDay;

		/// <summary>
		/// The number of seconds in a day.
		/// </summary>
		private const int SecondsInDay = 1 * 24 * 60 * 60;

		/// <summary>
		/// Gets and sets the local ID.
		/// </summary>
		public string Id { get; set; }

		bool _AutoRegenerate = true;

		object _SerializationLock = new object();

		/// <summary>
		/// Constructs a new instance.
		/// </summary>
		public Certificate() {
			Id = Guid.NewGuid().ToString().Replace("-", "");
		}

		/// <summary>
		/// Calculates the fingerprint.
		/// </summary>
		/// <param name="algorithm">Algorithm.</param>
		public TFingerprint CalculateFingerprint(string algorithm) {

			var bytes = GetBytes();
			DataBuffer fingerprint = null;

			if (algorithm == VALMEBEX.BelneLio.Fingerprint.Sha256Algorithm) {

				if (_Sha256Fingerprint == null) {
					lock (_SerializationLock) {
						if (_Sha256Fingerprint == null) {
							_Sha256Fingerprint = HashContextBase.Compute(HashType.Sha256, DataBuffer.Wrap(bytes));
						}
					}
				}

				fingerprint = _Sha256Fingerprint;

			} else if (algorithm == VALMEBEX.BelneLio.Fingerprint.Sha1Algorithm) {

				if (_Sha1Fingerprint == null) {
					lock (_SerializationLock) {
						if (_Sha1Fingerprint == null) {
							_Sha1Fingerprint = HashContextBase.Compute(HashType.Sha1, DataBuffer.Wrap(bytes));
						}
					}
				}

				fingerprint = _Sha1Fingerprint;

			} else if (algorithm == VALMEBEX.BelneLio.Fingerprint.Md5Algorithm) {

				if (Platform.Instance.UseFipsAlgorithms) {
					Log.Error("MD5 is not a permitted algorithm when FIPS is enabled");
					return null;
				}

				if (_Md5Fingerprint == null) {
					lock (_SerializationLock) {
						if (_Md5Fingerprint == null) {
							_Md5Fingerprint = HashContextBase.Compute(HashType.Md5, DataBuffer.Wrap(bytes));
						}
					}
				}

				fingerprint = _Md5Fingerprint;

			} else {
				Log.Error(string.Format("Unsupported fingerprint algorithm: {0}.", algorithm));
				return null;
			}

			var fingerprintString = fingerprint.ToHexString();
			var builder = new StringBuilder();

			for (var i = 0; i < fingerprintString.Length; i += 2) {
				if (i > 0) {
					builder.Append(":");
				}
				builder.Append(fingerprintString.Substring(i, 2).ToUpper());
			}

			return CreateFingerprint(algorithm, builder.ToString());
		}

		/// <summary>
		/// Gets the is sealed.
		/// </summary>
		/// <value>The is sealed.</value>
		public bool IsSealed {
			get { return _X509 != null; }
		}

		/// <summary>
		/// Gets or sets the issuer name.
		/// </summary>
		/// <value>The issuer name.</value>
		public string IssuerName {
			get { return _IssuerName; }
			internal set {
				if (IsSealed) {
					throw new Exception("Cannot set issuer name. Certificate is sealed.");
				}
				_IssuerName = value;
			}
		}

		/// <summary>
		/// Gets or sets the subject name.
		/// </summary>
		/// <value>The subject name.</value>
		public string SubjectName {
			get { return _SubjectName; }
			internal set {
				if (IsSealed) {
					throw new Exception("Cannot set subject name. Certificate is sealed.");
				}
				_SubjectName = value;
			}
		}

		/// <summary>
		/// Gets or sets the effective date.
		/// </summary>
		/// <value>The effective date.</value>
		public DateTime EffectiveDate {
			get { return _EffectiveDate; }
			internal set {
				if (IsSealed) {
					throw new Exception("Cannot set effective date. Certificate is sealed.");
				}
				_EffectiveDate = value;
			}
		}

		/// <summary>
		/// Gets or sets the expiration date.
		/// </summary>
		/// <value>The expiration date.</value>
		public DateTime ExpirationDate {
			get { return _ExpirationDate; }
			internal set {
				if (IsSealed) {
					throw new Exception("Cannot set expiration date. Certificate is sealed.");
				}
				_ExpirationDate = value;
			}
		}

		/// <summary>
		/// Gets or sets the issuer unique identifier.
		/// </summary>
		/// <value>The issuer unique identifier.</value>
		internal byte[] IssuerUniqueId {
			get {
				return _IssuerUniqueId;
			}
			set {
				if (IsSealed) {
					throw new Exception("Cannot set issuer unique ID. Certificate is sealed.");
				}
				_IssuerUniqueId = value;
			}
		}

		/// <summary>
		/// Gets or sets the subject unique identifier.
		/// </summary>
		/// <value>The subject unique identifier.</value>
		internal byte[] SubjectUniqueId {
			get {
				return _SubjectUniqueId;
			}
			set {
				if (IsSealed) {
					throw new Exception("Cannot set subject unique ID. Certificate is sealed.");
				}
				_SubjectUniqueId = value;
			}
		}

		/// <summary>
		/// Gets or sets the extensions.
		/// </summary>
		/// <value>The extensions.</value>
		internal X509.Extensions Extensions {
			get {
				return _Extensions;
			}
			set {
				if (IsSealed) {
					throw new Exception("Cannot set extensions. Certificate is sealed.");
				}
				_Extensions = value;
			}
		}

		/// <summary>
		/// Gets or sets the serial number.
		/// </summary>
		/// <value>The serial number.</value>
		internal byte[] SerialNumber {
			get {
				return _SerialNumber;
			}
			set {
				if (IsSealed) {
					throw new Exception("Cannot set serial number. Certificate is sealed.");
				}
				_SerialNumber = value;
			}
		}

		/// <summary>
		/// Gets or sets the signature algorithm.
		/// </summary>
		/// <value>The signature algorithm.</value>
		internal X509.AlgorithmIdentifier SignatureAlgorithm {
			get {
				return _SignatureAlgorithm;
			}
			set {
				if (IsSealed) {
					throw new Exception("Cannot set signature algorithm. Certificate is sealed.");
				}
				_SignatureAlgorithm = value;
			}
		}

		/// <summary>
		/// Gets or sets the key.
		/// </summary>
		/// <value>The key.</value>
		public AsymmetricKey Key {
			get {
				return _Key;
			}
			set {
				if (IsSealed) {
					throw new Exception("Cannot set key. Certificate is sealed.");
				}
				_Key = value;
			}
		}

		/// <summary>
		/// Gets whether or not the certificate is expired.
		/// </summary>
		/// <value>Whether or not the certificate is expired.</value>
		public bool IsExpired {
			get {
				var ticks = DateTime.UtcNow.Ticks;
				var expirationTicks = ExpirationDate.Ticks;
				return ticks > expirationTicks;
			}
		}

		/// <summary>
		/// Gets whether the certificate is expiring (within one day).
		/// </summary>
		/// <value>Whether the certificate is expiring.</value>
		public bool IsExpiring {
			get {
				var ticks = DateTime.UtcNow.Ticks;
				var expirationTicks = ExpirationDate.Ticks;
				return Constants.TicksPerDay > expirationTicks - ticks;
			}
		}

		/// <summary>
		/// Clones the instance.
		/// </summary>
		/// <returns>A clone.</returns>
		public TCertificate Clone() {
			var clone = CreateCertificate();
			clone.Id = Id;
			clone.IssuerName = IssuerName;
			clone.SubjectName = SubjectName;
			clone.EffectiveDate = EffectiveDate;
			clone.ExpirationDate = ExpirationDate;
			clone.IssuerUniqueId = IssuerUniqueId;
			clone.SubjectUniqueId = SubjectUniqueId;
			clone.Extensions = Extensions;
			clone.SerialNumber = SerialNumber;
			clone.SignatureAlgorithm = SignatureAlgorithm;
			clone.Key = Key;
			lock (_SerializationLock) {
				clone._Buffer = _Buffer;
				clone._Asn1 = _Asn1;
				clone._X509 = _X509;
				clone._Md5Fingerprint = _Md5Fingerprint;
				clone._Sha1Fingerprint = _Sha1Fingerprint;
				clone._Sha256Fingerprint = _Sha256Fingerprint;
			}
			return clone;
		}

		/// <summary>
		/// Creates an instance of TCertificate.
		/// </summary>
		/// <returns>The certificate.</returns>
		protected abstract TCertificate CreateCertificate();

		/// <summary>
		/// Creates a fingerprint.
		/// </summary>
		/// <returns>The fingerprint.</returns>
		/// <param name="algorithm">Algorithm.</param>
		/// <param name="value">Value.</param>
		protected abstract TFingerprint CreateFingerprint(string algorithm, string value);

		/// <summary>
		/// Gets or sets whether or not to auto-regenerate on clone or serialization.
		/// </summary>
		public bool AutoRegenerate {
			get {
				return _AutoRegenerate;
			}
			set {
				_AutoRegenerate = value;
			}
		}

		/// <summary>
		/// Regenerates the certificate.
		/// </summary>
		public void Regenerate() {
			var effectiveDate = DateTime.UtcNow;
			var expirationDate = effectiveDate.AddSeconds(DefaultExpirationSeconds);
			Regenerate(expirationDate);
		}

		/// <summary>
		/// Regenerates the certificate with the specified expiration time.
		/// </summary>
		/// <param name="expirationDate">Expiration date.</param>
		public void Regenerate(DateTime expirationDate) {
			lock (_SerializationLock) {
				_Buffer = null;
				_Asn1 = null;
				_X509 = null;
				_Md5Fingerprint = null;
				_Sha1Fingerprint = null;
				_Sha256Fingerprint = null;
				ExpirationDate = expirationDate;
				SerialNumber = Binary.ToBytes32(LockedRandomizer.Next(), false);
				var key = Key;
				if (key != null) {
					Key = key.Regenerate();
				}
			}
		}

		/// <summary>
		/// Gets the bytes of the certificate.
		/// </summary>
		/// <returns>The bytes.</returns>
		public byte[] GetBytes() {
			return GetBuffer().ToArray();
		}

		/// <summary>
		/// Gets the bytes of the certificate.
		/// </summary>
		/// <returns>The buffer.</returns>
		public DataBuffer GetBuffer() {

			if (_Buffer == null) {
				lock (_SerializationLock) {
					if (_Buffer == null) {
						var asn = ToAsn1();
						if (asn != null) {
							_Buffer = asn.GetBuffer();
						}
					}
				}
			}

			return _Buffer;
		}

		/// <summary>
		/// Parses a byte array into a certificate instance.
		/// </summary>
		/// <returns>The certificate.</returns>
		/// <param name="bytes">Bytes.</param>
		/// <param name="certificate">The certificate.</param>
		internal static TC ParseBytes<TC, TF>(byte[] bytes, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			var asn = Asn1.Any.ParseBytes(bytes) as Asn1.Sequence;
			if (asn == null) {
				return null;
			}
			var cert = FromAsn1<TC, TF>(asn, certificate);
			if (cert == null) {
				return null;
			}
			cert._Buffer = DataBuffer.Wrap(bytes);
			return cert;
		}

		/// <summary>
		/// Converts the instance into ASN.1.
		/// </summary>
		/// <returns>The <see cref="Asn1.Sequence"/>.</returns>
		internal Asn1.Sequence ToAsn1() {
			if (_Asn1 == null) {
				lock (_SerializationLock) {
					if (_Asn1 == null) {
						var x509 = ToX509();
						if (x509 != null) {
							_Asn1 = x509.ToAsn1();
						}
					}
				}
			}
			return _Asn1;
		}

		/// <summary>
		/// Converts from ASN.1 into an instance.
		/// </summary>
		/// <returns>The certificate.</returns>
		/// <param name="asn">ASN.1.</param>
		/// <param name="certificate">The certificate.</param>
		internal static TC FromAsn1<TC, TF>(Asn1.Sequence asn, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			var x509Cert = X509.Certificate.FromAsn1(asn);
			if (x509Cert == null) {
				return null;
			}
			var cert = FromX509<TC, TF>(x509Cert, certificate);
			if (cert == null) {
				return null;
			}
			cert._Asn1 = asn;
			return cert;
		}

		/// <summary>
		/// Converts this instance into its X509 equivalent.
		/// </summary>
		/// <returns>The X509 equivalent.</returns>
		internal X509.Certificate ToX509() {
			
			if (_X509 == null) {
				lock (_SerializationLock) {
					if (_X509 == null) {

						var key = Key;
						if (key == null || !key.HasPrivate()) {
							throw new Exception("Key is missing private information.");
						}

						var tbs = new X509.TbsCertificate {
							Version = X509.TbsCertificate.Version3,
							SerialNumber = SerialNumber,
							SignatureAlgorithm = SignatureAlgorithm,
							Issuer = new X501.Name(new[] { new X501.RelativeDistinguishedName(new [] { new X501.Attribute(X501.AttributeType.CommonName, new X501.DirectoryString(IssuerName).ToAsn1Printable().GetBytes()) }) }),
							Validity = new X509.Validity {
								NotBefore = new X509.Time(EffectiveDate, X509.TimeType.Utc),
								NotAfter = new X509.Time(ExpirationDate, X509.TimeType.Utc)
							},
							Subject = new X501.Name(new[] { new X501.RelativeDistinguishedName(new [] { new X501.Attribute(X501.AttributeType.CommonName, new X501.DirectoryString(SubjectName).ToAsn1Printable().GetBytes()) }) }),
							SubjectPublicKeyInfo = key.ToSubjectPublicKeyInfo(),
							IssuerUniqueId = IssuerUniqueId,
							SubjectUniqueId = SubjectUniqueId,
							Extensions = Extensions
						};

						_X509 = new X509.Certificate {
							TbsCertificate = tbs,
							SignatureAlgorithm = SignatureAlgorithm,
							Signature = key.Sign(tbs.ToAsn1().GetBytes(), SignatureAlgorithm)
						};
					}
				}
			}

			return _X509;
		}

		/// <summary>
		/// Converts from an X509 form into an instance.
		/// </summary>
		/// <returns>The instance.</returns>
		/// <param name="x509Certificate">X509 certificate.</param>
		/// <param name="certificate">The certificate.</param>
		internal static TC FromX509<TC, TF>(X509.Certificate x509Certificate, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			
			if (x509Certificate == null) {
				return null;
			}

			var signature = x509Certificate.Signature;
			var tbs = x509Certificate.TbsCertificate;

			if (tbs == null) {
				return null;
			}

			if (!X509.AlgorithmIdentifier.AreEqual(x509Certificate.SignatureAlgorithm, tbs.SignatureAlgorithm)) {
				return null;
			}

			var subjectPublicKeyInfo = tbs.SubjectPublicKeyInfo;
			if (subjectPublicKeyInfo == null || subjectPublicKeyInfo.SubjectPublicKey == null) {
				return null;
			}

			AsymmetricKey key = null;

			if (signature != null) {

				key = AsymmetricKey.FromSubjectPublicKeyInfo(subjectPublicKeyInfo);

				if (tbs.SourceAsn == null) {

					key.Verify(tbs.ToAsn1().GetBytes(), signature, x509Certificate.SignatureAlgorithm);

				} else {

					var sourceBytes = tbs.SourceAsn.SourceData;
					var ourBytes = tbs.ToAsn1().GetBuffer();

					if (!sourceBytes.SequenceEquals(ourBytes)) {
						Log.Warn(string.Format("Certificate ASN.1 input does not match certificate ASN.1 output.\nINPUT: {0}\nOUTPUT: {1}", sourceBytes.ToHexString(), ourBytes.ToHexString()));
					}

					// the verification result is deliberately ignored
					key.Verify(sourceBytes.ToArray(), signature, x509Certificate.SignatureAlgorithm);
				}
			}

			if (tbs.Validity == null) {
				return null;
			}

			certificate.SignatureAlgorithm = x509Certificate.SignatureAlgorithm;
			certificate.SerialNumber = tbs.SerialNumber;
			certificate.EffectiveDate = tbs.Validity.NotBefore.Value;
			certificate.ExpirationDate = tbs.Validity.NotAfter.Value;
			certificate.IssuerName = GetCommonName(tbs.Issuer);
			certificate.SubjectName = GetCommonName(tbs.Subject);
			certificate.IssuerUniqueId = tbs.IssuerUniqueId;
			certificate.SubjectUniqueId = tbs.SubjectUniqueId;
			certificate.Extensions = tbs.Extensions;
			certificate.Key = key;
			certificate._X509 = x509Certificate;

			return certificate;
		}

		static string GetCommonName(X501.Name name) {

			if (name == null) {
				return null;
			}

			var commonName = name.GetAttribute(X501.AttributeType.CommonName);
			if (commonName == null) {
				return null;
			}

			return commonName.AttributeValueAsString();
		}

		internal static TC GenerateCertificateFromOldCertificate<TC, TF>(TC oldCertificate, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			return GenerateCertificate<TC, TF>(oldCertificate.IssuerName, oldCertificate.SubjectName, AsymmetricKey.CreateKey(oldCertificate.Key.Type), certificate);
		}

		internal static TC GenerateCertificateFromOldCertificate<TC, TF>(TC oldCertificate, DateTime expirationDate, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			return GenerateCertificate<TC, TF>(oldCertificate.IssuerName, oldCertificate.SubjectName, expirationDate, AsymmetricKey.CreateKey(oldCertificate.Key.Type), certificate);
		}

		internal static TC GenerateCertificate<TC, TF>(AsymmetricKey key, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			return GenerateCertificate<TC, TF>(DefaultName, key, certificate);
		}

		internal static TC GenerateCertificate<TC, TF>(string name, AsymmetricKey key, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			return GenerateCertificate<TC, TF>(name, name, key, certificate);
		}

		internal static TC GenerateCertificate<TC, TF>(string issuerName, string subjectName, AsymmetricKey key, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			var now = DateTime.UtcNow;
			var expirationDate = now.AddSeconds(DefaultExpirationSeconds);
			return GenerateCertificate<TC, TF>(issuerName, subjectName, expirationDate, key, certificate);
		}

		internal static TC GenerateCertificate<TC, TF>(string issuerName, string subjectName, DateTime expirationDate, AsymmetricKey key, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			var now = DateTime.UtcNow;

			if (key == null) {
				throw new Exception("Key cannot be null.");
			}

			if (!key.HasPublic()) {
				throw new Exception("Key is missing public details.");
			}

			if (!key.HasPrivate()) {
				throw new Exception("Key is missing private details.");
			}

			certificate.IssuerName = issuerName ?? DefaultName;
			certificate.SubjectName = subjectName ?? DefaultName;
			certificate.EffectiveDate = now.AddSeconds(DefaultEffectiveSeconds);
			certificate.ExpirationDate = expirationDate;
			certificate.SerialNumber = Binary.ToBytes32(LockedRandomizer.Next(), false);
			certificate.SignatureAlgorithm = key.GetPreferredSignatureAlgorithm();
			certificate.Key = key;
			return certificate;
		}

		/// <summary>
		/// Converts this instance into its platform-specific certificate representation.
		/// </summary>
		/// <returns>The platform-specific certificate representation.</returns>
		public X509Certificate2 ToX509Certificate2() {

			var x509Certificate = new X509Certificate2(GetBytes());

			var key = Key;
			if (key != null && key.HasPrivate()) {
				if (key.Type == AsymmetricKeyType.Rsa) {
					var rsa = (RsaKey)key;
					var rsaCryptoServiceProvider = new System.Security.Cryptography.RSACryptoServiceProvider();
					rsaCryptoServiceProvider.ImportParameters(new System.Security.Cryptography.RSAParameters {
						Modulus = rsa.Modulus,
						Exponent = rsa.PublicExponent,
						D = rsa.PrivateExponent,
						P = rsa.Prime1,
						Q = rsa.Prime2,
						DP = rsa.Exponent1,
						DQ = rsa.Exponent2,
						InverseQ = rsa.Coefficient
					});
					x509Certificate = x509Certificate.CopyWithPrivateKey(rsaCryptoServiceProvider);
				} else if (key.Type == AsymmetricKeyType.Ecdsa) {
					var ec = (EcdsaKey)key;
					throw new Exception("ECDSA is not supported.");
				}
			}

			return x509Certificate;
		}

		/// <summary>
		/// Converts the platform-specific certificate representation into its native representation.
		/// </summary>
		/// <param name="x509Certificate2">Platform-specific certificate representation.</param>
		/// <param name="certificate">The certificate.</param>
		internal static TC FromX509Certificate2<TC, TF>(X509Certificate2 x509Certificate2, TC certificate) where TC : Certificate<TC, TF> where TF : Fingerprint {
			var privateKey = x509Certificate2.PrivateKey;
			if (privateKey != null && privateKey is System.Security.Cryptography.RSACryptoServiceProvider) {
				var privateParameters = ((System.Security.Cryptography.RSACryptoServiceProvider)privateKey).ExportParameters(true);
				certificate.Key = new RsaKey {
					Modulus = privateParameters.Modulus,
					PublicExponent = privateParameters.Exponent,
					PrivateExponent = privateParameters.D,
					Prime1 = privateParameters.P,
					Prime2 = privateParameters.Q,
					Exponent1 = privateParameters.DP,
					Exponent2 = privateParameters.DQ,
					Coefficient = privateParameters.InverseQ
				};
			}
			return certificate;
		}
	}
}
