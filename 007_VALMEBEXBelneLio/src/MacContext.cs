using System;
using System.Security.Cryptography;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Computes HMACs (MD5, SHA-1 or SHA-256) with a fixed key.
	/// </summary>
	public class MacContext : MacContextBase
	{
		private HMAC _Provider;
		private object _Lock = new object();

		public MacContext(MacType type, DataBuffer key) : base(type)
		{
			if (key == null)
			{
				throw new ArgumentNullException("key");
			}
			var keyBytes = key.ToArray();
			switch (type)
			{
				case MacType.HmacMd5:
					_Provider = Crypto.HmacMd5(keyBytes);
					break;
				case MacType.HmacSha1:
					_Provider = Crypto.HmacSha1(keyBytes);
					break;
				case MacType.HmacSha256:
					_Provider = Crypto.HmacSha256(keyBytes);
					break;
				default:
					throw new Exception("Unrecognized MAC type.");
			}
		}

		protected override void DoDestroy()
		{
			lock (_Lock)
			{
				if (_Provider != null)
				{
					_Provider.Clear();
					_Provider = null;
				}
			}
		}

		protected override DataBuffer DoCompute(DataBuffer input)
		{
			lock (_Lock)
			{
				if (_Provider == null)
				{
					throw new Exception("MAC context has been destroyed.");
				}
				return DataBuffer.Wrap(_Provider.ComputeHash(input.Data, input.Index, input.Length));
			}
		}
	}
}
