/*
 * Turns credentials into key bytes: the long-term key is the MD5 hash of
 * "username:realm:password", and the short-term key is the password's UTF-8 bytes unchanged.
 */
using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Stun
{
	public static class Utility
	{
		public static Byte[] CreateLongTermKey(String username, String realm, String password)
		{
			var source = String.Format("{0}:{1}:{2}", username, realm, password);
			return HashContextBase.Compute(HashType.Md5, source).ToArray();
		}

		public static Byte[] CreateShortTermKey(String password)
		{
			return Utf8.Encode(password);
		}
	}
}
