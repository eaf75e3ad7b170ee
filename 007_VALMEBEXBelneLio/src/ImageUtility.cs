using System;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Provides data conversion utilities between [Buffer]s and [Bitmap]s.
	/// </summary>
	public class ImageUtility
	{
		/// <summary>
		/// Output buffers come from a shared pool, traced under this type.
		/// </summary>
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(ImageUtility));

		#region BitmapToBuffer

		/// <summary>
		/// Converts the [bitmap] to a [VideoBuffer] with matching [VideoFormat].
		/// </summary>
		/// <param name="bitmap">The source bitmap.</param>

		public static VideoBuffer BitmapToBuffer(System.Drawing.Bitmap bitmap)
		{
			// On little-endian platforms GDI+ stores 24bpp pixels as B,G,R in memory, so the
			// buffer is tagged Bgr there and Rgb otherwise. 32bpp sources are accepted too.
			if (bitmap.PixelFormat == PixelFormat.Format24bppRgb || bitmap.PixelFormat == PixelFormat.Format32bppArgb)
			{
				return BitmapToBuffer(bitmap, Platform.Instance.IsLittleEndian ? VideoFormat.Bgr : VideoFormat.Rgb);
			}
			else
			{
				throw new Exception("Unsupported bitmap format.");
			}
		}

		/// <summary>
		/// Converts the [bitmap] to a [VideoBuffer] with the given [VideoFormat].
		/// </summary>
		/// <param name="bitmap">The source bitmap.</param>
		/// <param name="videoFormat">The target buffer format.</param>
		private static VideoBuffer BitmapToBuffer(System.Drawing.Bitmap bitmap, VideoFormat videoFormat)
		{
			int width = bitmap.Width;
			int height = bitmap.Height;

			if (width == 0 || height == 0)
			{
				throw new Exception("Invalid bitmap width/height.");
			}

			// Always 24-bit output, even for a 32bpp source, because the copy asks LockBits for
			// 24bpp. Example: 640x480 gives a stride of 1920 and takes 921,600 bytes from the
			// pool.
			var stride = width * 3; // allow for 24BPP only for now.
			var dataBuffer = _DataBufferPool.Take(stride * height);
			var buffer = new VideoBuffer(width, height, dataBuffer, videoFormat);
			buffer.Stride = stride;
			BitmapToBuffer(bitmap, buffer);
			return buffer;
		}

		/// <summary>
		/// Converts the [Bitmap] to a [Buffer].
		/// </summary>
		/// <param name="bitmap">The source bitmap.</param>
		/// <param name="buffer">The target buffer.</param>
		public static void BitmapToBuffer(System.Drawing.Bitmap bitmap, VideoBuffer buffer)
		{
			// A 32bpp bitmap passes this check because BitmapToBufferNoCheck locks it as 24bpp.
			if ((bitmap.PixelFormat == PixelFormat.Format24bppRgb || bitmap.PixelFormat == PixelFormat.Format32bppArgb)
				&& (((buffer.IsBgr) && Platform.Instance.IsLittleEndian) || ((buffer.IsRgb) && !Platform.Instance.IsLittleEndian)))
			{
				BitmapToBufferNoCheck(bitmap, buffer);
				return;
			}

			throw new Exception("Bitmap format does not match buffer format.");
		}

		private static void BitmapToBufferNoCheck(System.Drawing.Bitmap bitmap, VideoBuffer buffer)
		{
			if (bitmap.Width != buffer.Width || bitmap.Height != buffer.Height)
			{
				throw new Exception("Bitmap dimensions do not match buffer dimensions.");
			}

			int width = bitmap.Width;
			int height = bitmap.Height;
			var dataBuffer = buffer.DataBuffer;
			int outStride = buffer.Stride;

			// 24BPP only
			byte[] dst = dataBuffer.Data;
			// Requesting Format24bppRgb makes GDI+ convert 32bpp sources, which drops alpha.
			var bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
			try
			{
				// GDI+ pads each row to a multiple of 4 bytes, so rows are copied one at a time.
				// Example: width 10 gives 30 bytes of pixels in a stride of 32.
				int inStride = bitmapData.Stride;
				IntPtr ptr = bitmapData.Scan0;

				int inOffset = 0;
				// Writing starts at the DataBuffer's Index, not at the start of Data.
				int outOffset = dataBuffer.Index;

				for (int y = 0; y < height; ++y)
				{
					System.Runtime.InteropServices.Marshal.Copy(new IntPtr((long)ptr + inOffset), dst, outOffset, width * 3);
					inOffset += inStride;
					outOffset += outStride;
				}
			}
			finally
			{
				// Runs even if a copy throws, so the bitmap is never left locked.
				bitmap.UnlockBits(bitmapData);
			}
		}

		#endregion

		#region BufferToBitmap

		/// <summary>
		/// Converts the [VideoBuffer] to a [Bitmap] with matching [PixelFormat].
		/// </summary>
		/// <param name="buffer">The source buffer.</param>

		public static System.Drawing.Bitmap BufferToBitmap(VideoBuffer buffer)
		{
			// Bgr/Rgb buffers map to a 24bpp bitmap and Bgra/Argb to a 32bpp bitmap. The
			// byte-order rule matches BitmapToBuffer.
			if ((buffer.IsBgr && Platform.Instance.IsLittleEndian) || (buffer.IsRgb && !Platform.Instance.IsLittleEndian))
			{
				return BufferToBitmap(buffer, PixelFormat.Format24bppRgb);
			}
			else if ((buffer.IsBgra && Platform.Instance.IsLittleEndian) || (buffer.IsArgb && !Platform.Instance.IsLittleEndian))
			{
				return BufferToBitmap(buffer, PixelFormat.Format32bppArgb);
			}
			else
			{
				throw new Exception("Unsupported buffer format.");
			}
		}

		/// <summary>
		/// Converts the [VideoBuffer] to a [Bitmap], using the [PixelFormat] given.
		/// </summary>
		/// <param name="buffer">The source buffer.</param>
		/// <param name="pixelFormat">The target bitmap pixel format.</param>
		private static System.Drawing.Bitmap BufferToBitmap(VideoBuffer buffer, PixelFormat pixelFormat)
		{
			int width = buffer.Width;
			int height = buffer.Height;

			if (width == 0 || height == 0)
			{
				throw new Exception("Invalid buffer width/height.");
			}

			var bitmap = new System.Drawing.Bitmap(buffer.Width, buffer.Height, pixelFormat);
			BufferToBitmap(buffer, bitmap);
			return bitmap;
		}

		/// <summary>
		/// Converts the [VideoBuffer] to a [Bitmap].
		/// </summary>
		/// <param name="buffer">The source buffer.</param>
		/// <param name="bitmap">The target bitmap.</param>
		public static void BufferToBitmap(VideoBuffer buffer, System.Drawing.Bitmap bitmap)
		{
			if ((bitmap.PixelFormat == PixelFormat.Format24bppRgb) && (((buffer.IsBgr) && Platform.Instance.IsLittleEndian) || ((buffer.IsRgb) && !Platform.Instance.IsLittleEndian))
				|| (bitmap.PixelFormat == PixelFormat.Format32bppArgb) && (((buffer.IsBgra) && Platform.Instance.IsLittleEndian) || ((buffer.IsArgb) && !Platform.Instance.IsLittleEndian)))
			{
				BufferToBitmapNoCheck(buffer, bitmap);
				return;
			}

			throw new Exception("Buffer format does not match bitmap format.");
		}

		private static void BufferToBitmapNoCheck(VideoBuffer buffer, System.Drawing.Bitmap bitmap)
		{
			if (buffer.Width != bitmap.Width || buffer.Height != bitmap.Height)
			{
				throw new Exception("Buffer dimensions do not match bitmap dimensions.");
			}

			int width = buffer.Width;
			int height = buffer.Height;
			var dataBuffer = buffer.DataBuffer;
			// A stride of zero or less means the rows are tightly packed. For example, a 32bpp
			// bitmap that is 100 wide gives 400.
			int inStride = buffer.Stride > 0 ? buffer.Stride : width * (System.Drawing.Image.GetPixelFormatSize(bitmap.PixelFormat) / 8);

			byte[] src = dataBuffer.Data;
			// Locked in the bitmap's own format, so GDI+ does no conversion.
			var bitmapData = bitmap.LockBits(new System.Drawing.Rectangle(0, 0, width, height), ImageLockMode.ReadWrite, bitmap.PixelFormat);
			try
			{
				int outStride = bitmapData.Stride;
				IntPtr ptr = bitmapData.Scan0;

				int inOffset = dataBuffer.Index;
				int outOffset = 0;

				for (int y = 0; y < height; ++y)
				{
					// Only the pixel bytes of each row are copied, so padding on either side is
					// skipped.
					System.Runtime.InteropServices.Marshal.Copy(src, inOffset, new IntPtr((long)ptr + outOffset), width * (System.Drawing.Image.GetPixelFormatSize(bitmap.PixelFormat) / 8));
					inOffset += inStride;
					outOffset += outStride;
				}
			}
			finally
			{
				bitmap.UnlockBits(bitmapData);
			}
		}

		#endregion
	}
}
