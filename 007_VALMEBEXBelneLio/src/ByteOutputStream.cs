using System;
using System.IO;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// An in-memory stream that bytes are appended to.
	/// </summary>
	public class ByteOutputStream
	{
		private MemoryStream _Stream;

		/// <summary>
		/// Gets the number of bytes written.
		/// </summary>
		public int Size
		{
			// The cast assumes fewer than 2^31 bytes have been written.
			get { return (int)_Stream.Length; }
		}

		public ByteOutputStream()
		{
			_Stream = new MemoryStream();
		}

		public void WriteBuffer(byte[] buffer)
		{
			_Stream.Write(buffer, 0, buffer.Length);
		}

		public void WriteBuffer(byte[] buffer, int offset, int length)
		{
			_Stream.Write(buffer, offset, length);
		}

		public byte[] ToArray()
		{
			// This returns a copy of all bytes written.
			return _Stream.ToArray();
		}
	}
}
