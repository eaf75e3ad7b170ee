using System;
using System.Security.Cryptography;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A managed MD5 (RFC 1321), for hosts whose FIPS policy blocks the system MD5 provider.
	/// </summary>
	public class MD5Managed : HashAlgorithm
	{
		private static readonly int[] _Shifts =
		{
			7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22, 7, 12, 17, 22,
			5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20, 5, 9, 14, 20,
			4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23, 4, 11, 16, 23,
			6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21, 6, 10, 15, 21
		};

		private static readonly uint[] _Constants = CreateConstants();

		private uint[] _State = new uint[4];
		private byte[] _Block = new byte[64];
		private int _BlockLength;
		private long _TotalLength;

		private static uint[] CreateConstants()
		{
			var constants = new uint[64];
			for (var i = 0; i < 64; i++)
			{
				constants[i] = (uint)(long)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
			}
			return constants;
		}

		public MD5Managed()
		{
			HashSizeValue = 128;
			Initialize();
		}

		public override void Initialize()
		{
			_State[0] = 0x67452301;
			_State[1] = 0xefcdab89;
			_State[2] = 0x98badcfe;
			_State[3] = 0x10325476;
			_BlockLength = 0;
			_TotalLength = 0;
		}

		protected override void HashCore(byte[] array, int ibStart, int cbSize)
		{
			_TotalLength += cbSize;
			while (cbSize > 0)
			{
				var count = Math.Min(64 - _BlockLength, cbSize);
				Buffer.BlockCopy(array, ibStart, _Block, _BlockLength, count);
				_BlockLength += count;
				ibStart += count;
				cbSize -= count;
				if (_BlockLength == 64)
				{
					ProcessBlock(_Block, 0);
					_BlockLength = 0;
				}
			}
		}

		protected override byte[] HashFinal()
		{
			var bitLength = _TotalLength * 8;
			var padLength = (_BlockLength < 56 ? 56 : 120) - _BlockLength;
			var padding = new byte[padLength + 8];
			padding[0] = 0x80;
			for (var i = 0; i < 8; i++)
			{
				padding[padLength + i] = (byte)(bitLength >> (8 * i));
			}
			HashCore(padding, 0, padding.Length);

			var hash = new byte[16];
			for (var i = 0; i < 4; i++)
			{
				hash[4 * i] = (byte)_State[i];
				hash[4 * i + 1] = (byte)(_State[i] >> 8);
				hash[4 * i + 2] = (byte)(_State[i] >> 16);
				hash[4 * i + 3] = (byte)(_State[i] >> 24);
			}
			return hash;
		}

		private void ProcessBlock(byte[] block, int offset)
		{
			var words = new uint[16];
			for (var i = 0; i < 16; i++)
			{
				words[i] = (uint)(block[offset + 4 * i] | block[offset + 4 * i + 1] << 8 | block[offset + 4 * i + 2] << 16 | block[offset + 4 * i + 3] << 24);
			}

			uint a = _State[0], b = _State[1], c = _State[2], d = _State[3];
			for (var i = 0; i < 64; i++)
			{
				uint f;
				int g;
				if (i < 16)
				{
					f = (b & c) | (~b & d);
					g = i;
				}
				else if (i < 32)
				{
					f = (d & b) | (~d & c);
					g = (5 * i + 1) % 16;
				}
				else if (i < 48)
				{
					f = b ^ c ^ d;
					g = (3 * i + 5) % 16;
				}
				else
				{
					f = c ^ (b | ~d);
					g = (7 * i) % 16;
				}
				var temp = d;
				d = c;
				c = b;
				var sum = a + f + _Constants[i] + words[g];
				b = b + ((sum << _Shifts[i]) | (sum >> (32 - _Shifts[i])));
				a = temp;
			}
			_State[0] += a;
			_State[1] += b;
			_State[2] += c;
			_State[3] += d;
		}
	}
}
