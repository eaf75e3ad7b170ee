// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace AForge.Video
{
	/// <summary>
	/// Reads the bodies of the parts of a multipart (multipart/x-mixed-replace) stream, one by one.
	/// </summary>
	internal class MultipartReader
	{
		private const int MaxLineLength = 64 * 1024;
		private const int MaxPartLength = 32 * 1024 * 1024;

		private Stream _Stream;
		private string _Boundary;
		private byte[] _BoundaryBytes;
		private byte[] _Buffer = new byte[64 * 1024];
		private int _Start;
		private int _End;
		private bool _AtPartHeaders;
		private bool _Ended;

		/// <summary>
		/// Initializes a new instance of the <see cref="MultipartReader"/> class.
		/// </summary>
		/// <param name="stream">The stream (the HTTP response body).</param>
		/// <param name="boundary">The boundary from the Content-Type header, with or without its leading "--".</param>
		public MultipartReader(Stream stream, string boundary)
		{
			if (string.IsNullOrEmpty(boundary))
			{
				throw new ArgumentException("The boundary is missing.", "boundary");
			}
			_Stream = stream;
			_Boundary = boundary;
			_BoundaryBytes = Encoding.ASCII.GetBytes(boundary);
		}

		/// <summary>
		/// Gets the boundary of a multipart Content-Type header value, or null if there is none.
		/// </summary>
		public static string GetBoundary(string contentType)
		{
			if (contentType == null || contentType.IndexOf("multipart", StringComparison.OrdinalIgnoreCase) < 0)
			{
				return null;
			}
			foreach (var parameter in contentType.Split(';'))
			{
				var p = parameter.Trim();
				if (p.StartsWith("boundary=", StringComparison.OrdinalIgnoreCase))
				{
					var value = p.Substring("boundary=".Length).Trim().Trim('"');
					return value.Length == 0 ? null : value;
				}
			}
			return null;
		}

		/// <summary>
		/// Reads the body of the next part. Returns null at the end of the stream.
		/// </summary>
		public byte[] ReadPart()
		{
			if (_Ended)
			{
				return null;
			}

			if (!_AtPartHeaders)
			{
				// skip the preamble or the line break after the last body, up to the boundary line
				while (true)
				{
					var line = ReadLine();
					if (line == null)
					{
						return End();
					}
					var index = line.IndexOf(_Boundary, StringComparison.Ordinal);
					if (index >= 0)
					{
						if (line.Substring(index + _Boundary.Length).StartsWith("--", StringComparison.Ordinal))
						{
							return End();
						}
						break;
					}
				}
			}

			var contentLength = -1;
			while (true)
			{
				var line = ReadLine();
				if (line == null)
				{
					return End();
				}
				if (line.Length == 0)
				{
					break;
				}
				var colon = line.IndexOf(':');
				if (colon > 0 && string.Equals(line.Substring(0, colon).Trim(), "Content-Length", StringComparison.OrdinalIgnoreCase))
				{
					int length;
					if (int.TryParse(line.Substring(colon + 1).Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out length) && length >= 0 && length <= MaxPartLength)
					{
						contentLength = length;
					}
				}
			}

			byte[] body;
			if (contentLength >= 0)
			{
				body = ReadExactly(contentLength);
				_AtPartHeaders = false;
			}
			else
			{
				body = ReadUntilBoundary();
				if (body != null)
				{
					// the rest of the boundary line: "--" closes the stream
					var rest = ReadLine();
					if (rest == null || rest.StartsWith("--", StringComparison.Ordinal))
					{
						_Ended = true;
					}
					_AtPartHeaders = true;
				}
			}
			return body ?? End();
		}

		private byte[] End()
		{
			_Ended = true;
			return null;
		}

		private string ReadLine()
		{
			var scanFrom = _Start;
			while (true)
			{
				var newline = Array.IndexOf(_Buffer, (byte)'\n', scanFrom, _End - scanFrom);
				if (newline >= 0)
				{
					var length = newline - _Start;
					if (length > 0 && _Buffer[newline - 1] == '\r')
					{
						length--;
					}
					var line = Encoding.ASCII.GetString(_Buffer, _Start, length);
					_Start = newline + 1;
					return line;
				}
				if (_End - _Start >= MaxLineLength)
				{
					throw new InvalidDataException("A multipart header line is too long.");
				}
				var offset = _End - _Start;
				if (!Fill())
				{
					if (_End > _Start)
					{
						var line = Encoding.ASCII.GetString(_Buffer, _Start, _End - _Start);
						_Start = _End;
						return line;
					}
					return null;
				}
				scanFrom = _Start + offset;
			}
		}

		private byte[] ReadExactly(int count)
		{
			var result = new byte[count];
			var copied = Math.Min(count, _End - _Start);
			Buffer.BlockCopy(_Buffer, _Start, result, 0, copied);
			_Start += copied;
			while (copied < count)
			{
				var read = _Stream.Read(result, copied, count - copied);
				if (read <= 0)
				{
					return null;
				}
				copied += read;
			}
			return result;
		}

		/// <summary>
		/// Reads up to and including the next boundary; returns the bytes before it without the
		/// line break and dashes of the delimiter, or null if the stream ends first.
		/// </summary>
		private byte[] ReadUntilBoundary()
		{
			var scanFrom = _Start;
			while (true)
			{
				var index = IndexOf(_Buffer, scanFrom, _End, _BoundaryBytes);
				if (index >= 0)
				{
					var end = index;
					while (end > _Start && (_Buffer[end - 1] == '-' || _Buffer[end - 1] == '\r' || _Buffer[end - 1] == '\n'))
					{
						end--;
					}
					var body = new byte[end - _Start];
					Buffer.BlockCopy(_Buffer, _Start, body, 0, body.Length);
					_Start = index + _BoundaryBytes.Length;
					return body;
				}
				if (_End - _Start >= MaxPartLength)
				{
					throw new InvalidDataException("A multipart body is too long.");
				}
				var offset = Math.Max(0, _End - _Start - _BoundaryBytes.Length + 1);
				if (!Fill())
				{
					return null;
				}
				scanFrom = _Start + offset;
			}
		}

		/// <summary>
		/// Moves the unread bytes to the front of the buffer (growing it if full) and reads more.
		/// Returns false at the end of the stream.
		/// </summary>
		private bool Fill()
		{
			var unread = _End - _Start;
			if (_Start > 0)
			{
				Buffer.BlockCopy(_Buffer, _Start, _Buffer, 0, unread);
				_Start = 0;
				_End = unread;
			}
			if (_End == _Buffer.Length)
			{
				var buffer = new byte[_Buffer.Length * 2];
				Buffer.BlockCopy(_Buffer, 0, buffer, 0, _End);
				_Buffer = buffer;
			}
			var read = _Stream.Read(_Buffer, _End, _Buffer.Length - _End);
			if (read <= 0)
			{
				return false;
			}
			_End += read;
			return true;
		}

		private static int IndexOf(byte[] buffer, int from, int to, byte[] pattern)
		{
			var last = to - pattern.Length;
			for (var i = from; i <= last; i++)
			{
				var j = 0;
				while (j < pattern.Length && buffer[i + j] == pattern[j])
				{
					j++;
				}
				if (j == pattern.Length)
				{
					return i;
				}
			}
			return -1;
		}
	}
}
