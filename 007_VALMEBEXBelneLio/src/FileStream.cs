using System;
using System.IO;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A file on disk, opened for reading or for writing.
	/// Opening for writing creates the file if needed and starts at its end, so existing content is kept (log files append).
	/// </summary>
	public class FileStream : IFileStream
	{
		private System.IO.FileStream _Stream;

		/// <summary>
		/// Gets the path of the file.
		/// </summary>
		public string Path { get; private set; }

		/// <summary>
		/// Gets the length of the file in bytes.
		/// </summary>
		public long Length
		{
			// When the file is not open, the length is read from disk, and a missing file throws.
			get { return _Stream != null ? _Stream.Length : new FileInfo(Path).Length; }
		}

		/// <summary>
		/// Gets or sets the read/write position.
		/// </summary>
		public long Position
		{
			// Position needs the file to be open.
			get { return _Stream.Position; }
			set { _Stream.Position = value; }
		}

		public FileStream(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			Path = path;
		}

		/// <summary>
		/// Checks whether the file exists.
		/// </summary>
		public bool Exists()
		{
			return File.Exists(Path);
		}

		/// <summary>
		/// Opens the file.
		/// </summary>
		public void Open(FileStreamAccess access)
		{
			if (_Stream != null)
			{
				// An instance opens only once until it is closed.
				throw new Exception("File is already open.");
			}
			if (access == FileStreamAccess.Write)
			{
				// The full path is used so a relative name still yields a directory.
				// CreateDirectory does nothing if the directory already exists.
				var directory = System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path));
				if (!string.IsNullOrEmpty(directory))
				{
					Directory.CreateDirectory(directory);
				}
				// unbuffered, so what is written (a log line, say) is in the file at once
				_Stream = new System.IO.FileStream(Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.Read, 1);
				// Starting at the end keeps earlier content. FileShare.Read lets readers open the
				// file while it is being written.
				_Stream.Seek(0, SeekOrigin.End);
			}
			else
			{
				// FileShare.ReadWrite lets a file that is still being written be read.
				// FileMode.Open throws if the file is missing.
				_Stream = new System.IO.FileStream(Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
			}
		}

		/// <summary>
		/// Closes the file.
		/// </summary>
		public void Close()
		{
			if (_Stream != null)
			{
				_Stream.Dispose();
				// Cleared so the same instance can be opened again.
				_Stream = null;
			}
		}

		/// <summary>
		/// Flushes written data to disk.
		/// </summary>
		public bool Flush()
		{
			if (_Stream == null)
			{
				return false;
			}
			// Flush(true) also flushes the operating system's buffers to disk.
			_Stream.Flush(true);
			return true;
		}

		/// <summary>
		/// Writes at the current position.
		/// </summary>
		public bool Write(byte[] data, int index, int length)
		{
			if (_Stream == null || !_Stream.CanWrite)
			{
				return false;
			}
			_Stream.Write(data, index, length);
			return true;
		}

		/// <summary>
		/// Writes at the given location, then returns to the current position.
		/// </summary>
		public bool WriteTo(int location, byte[] data, int index, int length)
		{
			if (_Stream == null || !_Stream.CanWrite)
			{
				return false;
			}
			var position = _Stream.Position;
			// A location past the end extends the file. The earlier position is restored
			// afterwards.
			_Stream.Position = location;
			_Stream.Write(data, index, length);
			_Stream.Position = position;
			return true;
		}

		/// <summary>
		/// Reads up to length bytes; returns the number read (0 at the end of the file).
		/// </summary>
		public int Read(byte[] data, int index, int length)
		{
			// Needs the file to be open.
			return _Stream.Read(data, index, length);
		}
	}
}
