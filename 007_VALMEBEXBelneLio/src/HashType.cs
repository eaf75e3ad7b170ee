/*
 * Selects among the MD5, SHA-1 and SHA-256 hash algorithms; values start at one.
 */
namespace VALMEBEX.BelneLio {

	public enum HashType {
		Md5 = 1,
		Sha1 = 2,
		Sha256 = 3
	}

}
