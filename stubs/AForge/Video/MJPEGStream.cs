// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Threading;

namespace AForge.Video
{
	/// <summary>
	/// Reads a motion-JPEG stream (multipart/x-mixed-replace of JPEG images) over HTTP
	/// and raises each decoded image as a frame. Reconnects when the stream fails or ends.
	/// </summary>
	public class MJPEGStream : ThreadedVideoSource
	{
		private const int ReconnectDelay = 1000;
		private const int Timeout = 10000;

		private readonly object _RequestLock = new object();
		private string _Source;
		private WebRequest _Request;

		/// <summary>
		/// Initializes a new instance of the <see cref="MJPEGStream"/> class.
		/// </summary>
		/// <param name="source">The URL of the stream (http or https).</param>
		public MJPEGStream(string source)
		{
			if (source == null)
			{
				throw new ArgumentNullException("source");
			}
			Uri uri;
			if (!Uri.TryCreate(source, UriKind.Absolute, out uri) || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
			{
				throw new ArgumentException(string.Format("'{0}' is not an HTTP URL.", source), "source");
			}
			_Source = source;
		}

		protected override void Run(WaitHandle stopEvent)
		{
			while (!stopEvent.WaitOne(0))
			{
				try
				{
					ReadStream(stopEvent);
				}
				catch (Exception ex)
				{
					if (stopEvent.WaitOne(0))
					{
						break;
					}
					Trace.WriteLine(string.Format("MJPEGStream could not read {0}: {1}", _Source, ex.Message));
				}
				if (stopEvent.WaitOne(ReconnectDelay))
				{
					break;
				}
			}
		}

		protected override void OnSignalToStop()
		{
			lock (_RequestLock)
			{
				if (_Request != null)
				{
					_Request.Abort();
				}
			}
		}

		private void ReadStream(WaitHandle stopEvent)
		{
			var request = WebRequest.Create(_Source);
			request.Timeout = Timeout;
			var httpRequest = request as HttpWebRequest;
			if (httpRequest != null)
			{
				httpRequest.ReadWriteTimeout = Timeout;
			}

			lock (_RequestLock)
			{
				_Request = request;
			}
			try
			{
				// a stop signalled before the request was registered would not have aborted it
				if (stopEvent.WaitOne(0))
				{
					return;
				}

				using (var response = request.GetResponse())
				using (var stream = response.GetResponseStream())
				{
					var boundary = MultipartReader.GetBoundary(response.ContentType);
					if (boundary == null)
					{
						throw new InvalidDataException(string.Format("Not a multipart stream (Content-Type '{0}').", response.ContentType));
					}

					var reader = new MultipartReader(stream, boundary);
					while (!stopEvent.WaitOne(0))
					{
						var part = reader.ReadPart();
						if (part == null)
						{
							break;
						}

						var frame = Decode(part);
						if (frame != null)
						{
							RaiseFrame(frame);
						}
					}
				}
			}
			finally
			{
				lock (_RequestLock)
				{
					_Request = null;
				}
			}
		}

		private static Bitmap Decode(byte[] image)
		{
			try
			{
				using (var memoryStream = new MemoryStream(image))
				using (var decoded = Image.FromStream(memoryStream))
				{
					var frame = new Bitmap(decoded.Width, decoded.Height, PixelFormat.Format24bppRgb);
					try
					{
						using (var graphics = Graphics.FromImage(frame))
						{
							graphics.DrawImage(decoded, new Rectangle(0, 0, decoded.Width, decoded.Height));
						}
					}
					catch
					{
						frame.Dispose();
						throw;
					}
					return frame;
				}
			}
			catch (ArgumentException ex)
			{
				// a damaged image: skip it and keep reading
				Trace.WriteLine(string.Format("MJPEGStream could not decode an image of {0} bytes: {1}", image.Length, ex.Message));
				return null;
			}
		}
	}
}
