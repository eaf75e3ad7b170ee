using System;
using System.IO;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Reads and writes integers of a file stream, in big endian order unless LittleEndian is set.
	/// </summary>
	public class FileAssistant
	{
		private IFileStream _File;

		/// <summary>
		/// Gets or sets whether multi-byte integers are little endian.
		/// </summary>
		public bool LittleEndian { get; set; }

		public FileAssistant(IFileStream file)
		{
			if (file == null)
			{
				throw new ArgumentNullException("file");
			}
			_File = file;
		}

		public bool Write(byte[] data)
		{
			// data must not be null. The result is the file's Write result.
			return _File.Write(data, 0, data.Length);
		}

		public bool Write(byte[] data, int index, int length)
		{
			return _File.Write(data, index, length);
		}

		public bool Write8(int value)
		{
			return Write(Binary.ToBytes8(value));
		}

		public bool Write16(int value)
		{
			return Write(Binary.ToBytes16(value, LittleEndian));
		}

		public bool Write32(long value)
		{
			return Write(Binary.ToBytes32(value, LittleEndian));
		}

		public bool Write64(long value)
		{
			return Write(Binary.ToBytes64(value, LittleEndian));
		}

		/// <summary>
		/// location is a byte offset, passed through to the file's WriteTo.
		/// </summary>
		public bool Write8To(int location, int value)
		{
			var bytes = Binary.ToBytes8(value);
			return _File.WriteTo(location, bytes, 0, bytes.Length);
		}

		public bool Write16To(int location, int value)
		{
			var bytes = Binary.ToBytes16(value, LittleEndian);
			return _File.WriteTo(location, bytes, 0, bytes.Length);
		}

		public bool Write32To(int location, long value)
		{
			var bytes = Binary.ToBytes32(value, LittleEndian);
			return _File.WriteTo(location, bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Reads one byte; returns -1 at the end of the file.
		/// </summary>
		public int Read8()
		{
			var buffer = new byte[1];
			// -1 marks the end of the file, so it cannot be confused with byte values 0-255.
			return _File.Read(buffer, 0, 1) == 1 ? buffer[0] : -1;
		}

		/// <summary>
		/// Reads exactly length bytes.
		/// </summary>
		public byte[] Read(int length)
		{
			var buffer = new byte[length];
			var index = 0;
			// A single Read may return fewer bytes than asked, so reading repeats until the buffer
			// is full. A length of 0 returns an empty array.
			while (index < length)
			{
				var read = _File.Read(buffer, index, length - index);
				// If the file ends early, the bytes read so far are discarded and only their count
				// is reported.
				if (read <= 0)
				{
					throw new EndOfStreamException(string.Format("Expected {0} bytes but the file ended after {1}.", length, index));
				}
				index += read;
			}
			return buffer;
		}
	}
}
