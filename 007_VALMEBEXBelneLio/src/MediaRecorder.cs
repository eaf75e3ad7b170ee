/*
 * Records buffers of one media format to a file through subclass hooks for the header and the
 * payload. Open picks an unused file name, opens it for writing in little-endian order and writes
 * the header, Write hands each buffer to DoWrite with a timestamp relative to the first one
 * written, and Close rewrites the header before closing. Calls are expected in the order Open,
 * Write, Close.
 */
using System;

namespace VALMEBEX.BelneLio
{
	public abstract class MediaRecorder<TBuffer, TFormat>
		where TBuffer : MediaBuffer<TFormat, TBuffer>
		where TFormat : MediaFormat<TFormat>
	{
		private String _Path;
		private String _OpenPath;
		private TFormat _Format;

		protected FileStream File { get; set; }
		protected FileAssistant FileStream { get; set; }
		protected Boolean WasOpened { get; set; }
		public Boolean Opened
		{
			get { return WasOpened; }
		}
		public String Path
		{
			get { return _Path; }
		}
		public String OpenPath
		{
			get { return _OpenPath; }
		}
		public TFormat Format { get { return _Format; } }
		private Int64 WrittenSinceLastFlush;
		/// <summary>
		/// Flush threshold compared against the summed DataBuffer lengths.
		/// </summary>
		private Int32 FlushEvery = 102400;
		/// <summary>
		/// -1 marks that no buffer has been written yet.
		/// </summary>
		private Int64 BasePresentationTimestamp = -1;

		public MediaRecorder(String path)
		{
			_Path = path;
		}

		public void Open()
		{
			try
			{
				File = new FileStream(Path);

				int appendNumber = 1;
				// If "rec.dat" exists, the loop tries "rec-1.dat", then "rec-2.dat". A path
				// without a dot makes Substring throw, which the catch turns into a failed open.
				while (File.Exists())
				{
					var ext = Path.Substring(Path.LastIndexOf("."));
					var newPath = Path.Substring(0, Path.Length - ext.Length);
					File = new FileStream(String.Format("{0}-{1}{2}", newPath, appendNumber.ToString(), ext));
					appendNumber++;
				}

				File.Open(FileStreamAccess.Write);
				_OpenPath = File.Path;
				FileStream = new FileAssistant(File);
				FileStream.LittleEndian = true;
				DoWriteHeader();
				WasOpened = true;
			}
			catch (Exception e)
			{
				Log.Error("Recorder cannot open file.", e);
				WasOpened = false;
				File = null;
			}
		}
		public void Close()
		{
			if (File != null)
			{
				DoUpdateHeader();
				File.Close();
				// Clearing File makes later writes fail, and since WasOpened stays true they log
				// that the file was closed.
				File = null;
				_OpenPath = null;
			}
		}
		public Boolean Write(TBuffer buffer, Int64 presentationTimestamp)
		{
			if (File != null)
			{
				if (BasePresentationTimestamp == -1)
				{
					BasePresentationTimestamp = presentationTimestamp;
				}

				// A first timestamp of 5000 followed by 5090 reaches DoWrite as 0 and then 90.
				var result = DoWrite(buffer, presentationTimestamp - BasePresentationTimestamp);
				if (result)
				{
					WrittenSinceLastFlush = WrittenSinceLastFlush + buffer.DataBuffer.Length;
					if (WrittenSinceLastFlush > FlushEvery)
					{
						File.Flush();
						WrittenSinceLastFlush = 0;
					}
				}
				return result;
			}
			else
			{
				var message = "Cannot write to " + _Path + ".";
				if (WasOpened)
				{
					message = message + " The file was closed.";
				}
				else
				{
					message = message + " The file must be opened first.";
				}
				Log.Error(message);
				return false;
			}
		}
		protected abstract Boolean DoWrite(TBuffer buffer, Int64 presentationTimestamp);
		protected abstract void DoWriteHeader();
		protected abstract void DoUpdateHeader();
	}
}
