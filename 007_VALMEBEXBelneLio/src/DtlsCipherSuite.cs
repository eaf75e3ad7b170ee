/*
 * Names the DTLS cipher suites a caller can pick, each combining key exchange, signature, AES-128
 * mode and hash.
 */
namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// DTLS cipher suites.
	/// </summary>
	public enum DtlsCipherSuite
	{
		RsaAes128Sha = 1,
		EcdheRsaAes128Sha = 2,
		EcdheEcdsaAes128Sha = 3,
		RsaAes128GcmSha256 = 4,
		EcdheRsaAes128GcmSha256 = 5,
		EcdheEcdsaAes128GcmSha256 = 6,
		RsaAes128CbcSha256 = 7,
		EcdheRsaAes128CbcSha256 = 8,
		EcdheEcdsaAes128CbcSha256 = 9
	}
}
