using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Represents a buffer of raw or encoded video data.
	/// </summary>
	public class VideoBuffer : MediaBuffer<VideoFormat, VideoBuffer>
	{
		private bool _IsMuted;

		/// <summary>
		/// Gets or sets the stride (bytes per row).
		/// </summary>
		/// <value>The stride.</value>
		public int Stride
		{
			get
			{
				// Only the first plane's stride is returned, and 0 when no strides are set.
				// Setting Stride replaces every plane's stride with that one value.
				var strides = Strides;
				if (strides == null)
				{
					return 0;
				}
				return strides[0];
			}
			set
			{
				Strides = new int[] { value };
			}
		}

		/// <summary>
		/// Gets or sets the strides (bytes per row per plane).
		/// </summary>
		/// <value>The strides.</value>
		public int[] Strides { get; set; }

		private int _Width;
		/// <summary>
		/// Gets or sets the width.
		/// </summary>
		/// <value>The width.</value>
		public int Width
		{
			get
			{
				return _Width;
			}
			set
			{
				// Odd widths are lowered to even (641 becomes 640) so the half-width chroma
				// arithmetic in this class divides evenly. -1 and other negative values stay as
				// they are, because C#'s remainder keeps the sign.
				if (value != -1 && value % 2 > 0)
				{
					value--;
				}
				_Width = value;
			}
		}

		private int _Height;
		/// <summary>
		/// Gets or sets the height.
		/// </summary>
		/// <value>The height.</value>
		public int Height
		{
			get
			{
				return _Height;
			}
			set
			{
				// Same even-rounding rule as Width, applied to rows.
				if (value != -1 && value % 2 > 0)
				{
					value--;
				}
				_Height = value;
			}
		}

		private int _Orientation;
		/// <summary>
		/// Gets or sets the orientation (0, 90, 180, or 270).
		/// </summary>
		/// <value>The orientation.</value>
		public int Orientation
		{
			get
			{
				return _Orientation;
			}
			set
			{
				// Only quarter turns are accepted. Anything else throws and leaves the previous
				// value in place.
				switch (value)
				{
					case 0:
					case 90:
					case 180:
					case 270:
						_Orientation = value;
						break;
					default:
						throw new Exception("Video orientation can only be 0, 90, 180 or 270.");
				}
			}
		}

		/// <summary>
		/// Gets or sets if video is horizontally mirrored (used for transformations as specified by VP8 extensions).
		/// </summary>
		/// <value><c>true</c> if horizontally mirrored; otherwise, <c>false</c>.</value>
		public bool HorizontallyMirrored { get; set; }

		/// <summary>
		/// Gets or sets if video is vertically mirrored.
		/// </summary>
		/// <value><c>true</c> if vertically mirrored; otherwise, <c>false</c>.</value>
		public bool VerticallyMirrored { get; set; }

		/// <summary>
		/// Returns the rotation required, in degrees, to transform to the normal orientation with no mirroring.
		/// </summary>
		/// <value>The rotation required.</value>
		public int RotationRequired
		{
			get
			{
				// Examples: orientation 90 with only a vertical mirror needs 270. With both
				// mirrors, 270 needs 450 % 360 = 90. With only a horizontal mirror, 90 and 270
				// need no change.
				var rotationRequired = Orientation;
				if (VerticallyMirrored && HorizontallyMirrored)
				{
					rotationRequired += 180;
				}
				else if (VerticallyMirrored)
				{
					rotationRequired = 360 - rotationRequired;
				}
				else if (HorizontallyMirrored)
				{
					if (Orientation == 0 || Orientation == 180)
					{
						rotationRequired += 180;
					}
				}

				// The modulo keeps the result in 0..359, so orientation 0 with a vertical mirror
				// gives 0, not 360.
				return rotationRequired % 360;
			}
		}

		/// <summary>
		/// Returns if the buffer is inverted (mirrored along both axes).
		/// </summary>
		/// <value><c>true</c> if inversion required; otherwise, <c>false</c>.</value>
		public bool InversionRequired
		{
			get
			{
				// Mirroring on both axes is a 180° turn, which RotationRequired already includes.
				// Inversion is therefore needed only when exactly one axis is mirrored.
				return VerticallyMirrored ^ HorizontallyMirrored;
			}
		}

		/// <summary>
		/// Returns if the buffer requires transformation to normalize orientation.
		/// </summary>
		/// <value><c>true</c> if transform required; otherwise, <c>false</c>.</value>
		public bool TransformRequired
		{
			get
			{
				return RotationRequired != 0 || InversionRequired;
			}
		}

		/// <summary>
		/// Copies the transformation attributes present in the buffer.
		/// </summary>
		/// <param name="sourceBuffer">Source buffer.</param>
		public void CopyTransformationAttributes(VideoBuffer sourceBuffer)
		{
			Orientation = sourceBuffer.Orientation;
			HorizontallyMirrored = sourceBuffer.HorizontallyMirrored;
			VerticallyMirrored = sourceBuffer.VerticallyMirrored;
		}

		/// <summary>
		/// Resets the transformation attributes in the buffer.
		/// </summary>
		public void ResetTransformationAttributes()
		{
			Orientation = 0;
			HorizontallyMirrored = false;
			VerticallyMirrored = false;
		}

		/// <summary>
		/// Gets if the format is raw.
		/// </summary>
		/// <value><c>true</c> if raw; otherwise, <c>false</c>.</value>
		public bool IsRaw
		{
			get
			{
				var format = Format;
				return format != null && format.IsRaw;
			}
		}

		/// <summary>
		/// Gets if the format is YuvType.
		/// </summary>
		/// <value><c>true</c> if YuvType; otherwise, <c>false</c>.</value>
		public bool IsYuvType
		{
			get
			{
				var format = Format;
				return format != null && format.IsYuvType;
			}
		}

		/// <summary>
		/// Gets if the format is RgbType.
		/// </summary>
		/// <value><c>true</c> if RgbType; otherwise, <c>false</c>.</value>
		public bool IsRgbType
		{
			get
			{
				var format = Format;
				return format != null && format.IsRgbType;
			}
		}

		/// <summary>
		/// Gets if the format is RgbaType.
		/// </summary>
		/// <value><c>true</c> if RgbaType; otherwise, <c>false</c>.</value>
		public bool IsRgbaType
		{
			get
			{
				var format = Format;
				return format != null && format.IsRgbaType;
			}
		}

		/// <summary>
		/// Gets if the format is I420.
		/// </summary>
		/// <value><c>true</c> if I420; otherwise, <c>false</c>.</value>
		public bool IsI420
		{
			get
			{
				var format = Format;
				return format != null && format.IsI420;
			}
		}

		/// <summary>
		/// Gets if the format is Yv12.
		/// </summary>
		/// <value><c>true</c> if Yv12; otherwise, <c>false</c>.</value>
		public bool IsYv12
		{
			get
			{
				var format = Format;
				return format != null && format.IsYv12;
			}
		}

		/// <summary>
		/// Gets if the format is Nv12.
		/// </summary>
		/// <value><c>true</c> if Nv12; otherwise, <c>false</c>.</value>
		public bool IsNv12
		{
			get
			{
				var format = Format;
				return format != null && format.IsNv12;
			}
		}

		/// <summary>
		/// Gets if the format is Nv21.
		/// </summary>
		/// <value><c>true</c> if Nv21; otherwise, <c>false</c>.</value>
		public bool IsNv21
		{
			get
			{
				var format = Format;
				return format != null && format.IsNv21;
			}
		}

		/// <summary>
		/// Gets if the format is Rgb.
		/// </summary>
		/// <value><c>true</c> if Rgb; otherwise, <c>false</c>.</value>
		public bool IsRgb
		{
			get
			{
				var format = Format;
				return format != null && format.IsRgb;
			}
		}

		/// <summary>
		/// Gets if the format is Bgr.
		/// </summary>
		/// <value><c>true</c> if Bgr; otherwise, <c>false</c>.</value>
		public bool IsBgr
		{
			get
			{
				var format = Format;
				return format != null && format.IsBgr;
			}
		}

		/// <summary>
		/// Gets if the format is Rgba.
		/// </summary>
		/// <value><c>true</c> if Rgba; otherwise, <c>false</c>.</value>
		public bool IsRgba
		{
			get
			{
				var format = Format;
				return format != null && format.IsRgba;
			}
		}

		/// <summary>
		/// Gets if the format is Bgra.
		/// </summary>
		/// <value><c>true</c> if Bgra; otherwise, <c>false</c>.</value>
		public bool IsBgra
		{
			get
			{
				var format = Format;
				return format != null && format.IsBgra;
			}
		}

		/// <summary>
		/// Gets if the format is Argb.
		/// </summary>
		/// <value><c>true</c> if Argb; otherwise, <c>false</c>.</value>
		public bool IsArgb
		{
			get
			{
				var format = Format;
				return format != null && format.IsArgb;
			}
		}

		/// <summary>
		/// Gets if the format is Abgr.
		/// </summary>
		/// <value><c>true</c> if Abgr; otherwise, <c>false</c>.</value>
		public bool IsAbgr
		{
			get
			{
				var format = Format;
				return format != null && format.IsAbgr;
			}
		}

		/// <summary>
		/// Gets if the format is Vp8.
		/// </summary>
		/// <value><c>true</c> if Vp8; otherwise, <c>false</c>.</value>
		public bool IsVp8
		{
			get
			{
				var format = Format;
				return format != null && format.IsVp8;
			}
		}

		/// <summary>
		/// Gets if the format is Vp9.
		/// </summary>
		/// <value><c>true</c> if Vp9; otherwise, <c>false</c>.</value>
		public bool IsVp9
		{
			get
			{
				var format = Format;
				return format != null && format.IsVp9;
			}
		}

		/// <summary>
		/// Gets if the format is H264.
		/// </summary>
		/// <value><c>true</c> if H264; otherwise, <c>false</c>.</value>
		public bool IsH264
		{
			get
			{
				var format = Format;
				return format != null && format.IsH264;
			}
		}

		/// <summary>
		/// Gets if the format is H265.
		/// </summary>
		/// <value><c>true</c> if H265; otherwise, <c>false</c>.</value>
		public bool IsH265
		{
			get
			{
				var format = Format;
				return format != null && format.IsH265;
			}
		}

		/// <summary>
		/// Gets if the buffer is muted.
		/// </summary>
		/// <value><c>true</c> if muted; otherwise, <c>false</c>.</value>
		public override bool IsMuted
		{
			get
			{
				return _IsMuted;
			}
		}

		/// <summary>
		/// Sets if the buffer is muted.
		/// </summary>
		/// <param name="value"></param>
		internal void SetIsMuted(bool value)
		{
			_IsMuted = value;
		}

		/// <summary>
		/// Gets if the buffer is packed.
		/// </summary>
		/// <value><c>true</c> if packed; otherwise, <c>false</c>.</value>
		public bool IsPacked
		{
			get
			{
				// Both layout tests read DataBuffers directly, so they need the data buffers to be
				// set.
				return DataBuffers.Length == 1;
			}
		}

		/// <summary>
		/// Gets if the buffer is planar.
		/// </summary>
		/// <value><c>true</c> if planar; otherwise, <c>false</c>.</value>
		public bool IsPlanar
		{
			get
			{
				return DataBuffers.Length > 1;
			}
		}

		/// <summary>
		/// Mutes the buffer by zeroing out the data buffer.
		/// </summary>
		/// <returns>
		/// <c>true</c>, if mute was successful, <c>false</c> otherwise.
		/// </returns>
		public override bool Mute()
		{
			if (!_IsMuted)
			{
				// RGB is muted to all zeros, which is black.
				if (Format.IsRgbType)
				{
					DataBuffer.Set(0x00);
				}
				else if (Format.IsRgbaType)
				{
					var dataBuffer = DataBuffer;
					int zeroPos = 1;
					int fullPos = 0;
					// Alpha is the last byte for Bgra/Rgba and the first for Argb/Abgr. Colour
					// bytes are zeroed and alpha is set fully opaque.
					if (Format.IsBgra || Format.IsRgba)
					{
						zeroPos = 0;
						fullPos = 3;
					}
					for (int i = 0; i < dataBuffer.Length; i += 4)
					{
						dataBuffer.Set(0x00, i + zeroPos, 3);
						dataBuffer.Set(BitAssistant.CastByte(0xff), i + fullPos, 1);
					}
				}
				else if (Format.IsYuvType)
				{
					var dataBuffers = DataBuffers;

					if (IsPacked)
					{
						// The luma region is taken as Width*Height bytes. Luma goes to 0, and
						// chroma goes to 0x80, the neutral midpoint.
						int yBound = Width * Height;
						var dataBuffer = dataBuffers[0];
						dataBuffer.Set(0x00, 0, yBound);
						dataBuffer.Set(BitAssistant.CastByte(0x80), yBound);
					}
					else if (IsPlanar)
					{
						// Plane 0 holds luma. Every later plane is chroma and gets the neutral
						// value.
						dataBuffers[0].Set(0x00);
						for (int i = 1; i < dataBuffers.Length; i++)
						{
							dataBuffers[i].Set(BitAssistant.CastByte(0x80));
						}
					}
				}
				else
				{
					// Formats with no known raw layout, such as encoded video, cannot be muted.
					// The flag stays false.
					return false;
				}

				_IsMuted = true;
			}

			// A buffer that is already muted returns true without touching its data again.
			return true;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VideoBuffer"/> class.
		/// </summary>
		protected VideoBuffer()
		{
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VideoBuffer"/> class.
		/// </summary>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="dataBuffer">Buffer.</param>
		/// <param name="format">Format.</param>
		public VideoBuffer(int width, int height, DataBuffer dataBuffer, VideoFormat format)
			: base(dataBuffer, format)
		{
			Width = width;
			Height = height;
			// Default strides depend on IsPacked, which reads the data buffers, so this must run
			// after the base constructor has stored them.
			Strides = GetDefaultStrides(width, format);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VideoBuffer"/> class.
		/// </summary>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="dataBuffers">Buffer.</param>
		/// <param name="format">Format.</param>
		public VideoBuffer(int width, int height, DataBuffer[] dataBuffers, VideoFormat format)
			: base(dataBuffers, format)
		{
			Width = width;
			Height = height;
			Strides = GetDefaultStrides(width, format);
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VideoBuffer"/> class.
		/// </summary>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="stride">Stride.</param>
		/// <param name="dataBuffer">Buffer.</param>
		/// <param name="format">Format.</param>
		public VideoBuffer(int width, int height, int stride, DataBuffer dataBuffer, VideoFormat format)
			: base(dataBuffer, format)
		{
			Width = width;
			Height = height;
			// Assigning Stride leaves exactly one stride, the packed layout.
			Stride = stride;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="VideoBuffer"/> class.
		/// </summary>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="strides">Strides.</param>
		/// <param name="dataBuffers">Buffer.</param>
		/// <param name="format">Format.</param>
		public VideoBuffer(int width, int height, int[] strides, DataBuffer[] dataBuffers, VideoFormat format)
			: base(dataBuffers, format)
		{
			Width = width;
			Height = height;
			Strides = strides;
		}

		/// <summary>
		/// Returns a new media buffer that represents a deep copy of the original.
		/// </summary>
		/// <returns>The clone.</returns>
		public override VideoBuffer Clone()
		{
			var clone = base.Clone();

			clone.Strides = Strides;
			clone.Width = Width;
			clone.Height = Height;
			clone.Orientation = Orientation;
			clone.HorizontallyMirrored = HorizontallyMirrored;
			clone.VerticallyMirrored = VerticallyMirrored;
			// The field is set directly because IsMuted has no setter.
			clone._IsMuted = _IsMuted;

			return clone;
		}

		/// <summary>
		/// Creates an instance of a media buffer for use when cloning.
		/// </summary>
		/// <returns>The instance.</returns>
		protected override VideoBuffer CreateInstance()
		{
			return new VideoBuffer();
		}

		/// <summary>
		/// Gets whether or not the buffer is a key frame.
		/// </summary>
		/// <value><c>true</c> if is keyframe; otherwise, <c>false</c>.</value>
		public virtual bool IsKeyFrame
		{
			get
			{
				var format = Format;
				// Only these codecs are inspected. Every other format, including raw video, counts
				// as a key frame.
				if (format.IsVp8 || format.IsVp9 || format.IsH264 || format.IsH265)
				{
					var dataBuffer = DataBuffer;
					if (dataBuffer == null)
					{
						return false;
					}
					// For VP8 and VP9 only a frame's first fragment can report a key frame; later
					// fragments return false. H.264 and H.265 are checked on any fragment.
					if(format.IsPacketized)
					{
						VideoFragment fragment = null;
						if(format.IsVp8)
						{
							fragment = new Vp8.Fragment(RtpHeader, dataBuffer);
							if(!fragment.First)
							{
								return false;
							}
						}
						else if(format.IsVp9)
						{
							fragment = new Vp9.Fragment(RtpHeader, dataBuffer);
							if(!fragment.First)
							{
								return false;
							}
						}
						else if(format.IsH264)
						{
							fragment = new H264.Fragment(RtpHeader, dataBuffer);
						}
						else if(format.IsH265)
						{
							fragment = new H265.Fragment(RtpHeader, dataBuffer);
						}

						// The codec check below runs on the fragment's buffer instead of the full
						// RTP payload.
						dataBuffer = fragment.Buffer;
					}

					if(format.IsVp8)
					{
						return Vp8.Utility.IsKeyFrame(dataBuffer);
					}
					if(format.IsVp9)
					{
						return Vp9.Utility.IsKeyFrame(dataBuffer);
					}
					if (format.IsH264)
					{
						return H264.Utility.IsKeyFrame(dataBuffer);
					}
					if (format.IsH265)
					{
						return H265.Utility.IsKeyFrame(dataBuffer);
					}
				}
				return true;
			}
		}

		private int[] GetDefaultStrides(int width, VideoFormat format)
		{
			if (format.IsRgbType)
			{
				// Strides are in bytes, so 3 bytes per RGB pixel: width 640 gives 1920.
				return new int[] { width * 3 };
			}
			else if (format.IsRgbaType)
			{
				return new int[] { width * 4 };
			}
			else if (format.IsI420 || format.IsYv12)
			{
				// Packed I420/YV12 keeps only the luma stride. Planar gives {width, width/2,
				// width/2}: 640 gives {640, 320, 320}.
				if (IsPacked)
				{
					return new int[] { width };
				}
				else
				{
					return new int[] { width, width / 2, width / 2 };
				}
			}
			else if (format.IsNv12 || format.IsNv21)
			{
				if (IsPacked)
				{
					return new int[] { width };
				}
				else
				{
					// The interleaved UV plane has half as many samples per row, each two bytes
					// wide, so it is as wide as luma.
					return new int[] { width, width };
				}
			}
			else if(format.Name == VideoFormat.Vp8Name
				|| format.Name == VideoFormat.Vp9Name
				|| format.Name == VideoFormat.H264Name
				|| format.Name == VideoFormat.H265Name
				|| format.Name == VideoFormat.RedName
				|| format.Name == VideoFormat.UlpFecName)
			{
				// Encoded formats have no pixel rows, so a single zero stride is used.
				return new int[1];
			}

			// Constructors that derive strides therefore reject any other format name.
			throw new Exception("Unsupported video format '" + format.Name + "'.");
		}

		/// <summary>
		/// Gets the minimum buffer length for the specified dimensions.
		/// </summary>
		/// <returns>The minimum buffer length, or <c>-1</c> if the format is unknown.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static int GetMinimumBufferLength(int width, int height, string formatName)
		{
			int pixels = width * height;
			if (formatName == VideoFormat.BgrName || formatName == VideoFormat.RgbName)
			{
				return pixels * 3;
			}
			else if (formatName == VideoFormat.BgraName || formatName == VideoFormat.RgbaName || formatName == VideoFormat.AbgrName || formatName == VideoFormat.ArgbName)
			{
				return pixels * 4;
			}
			else if (formatName == VideoFormat.Nv12Name || formatName == VideoFormat.Nv21Name || formatName == VideoFormat.I420Name || formatName == VideoFormat.Yv12Name)
			{
				// 4:2:0 needs 1.5 bytes per pixel with no padding: 640x480 gives 460800.
				return (int)(pixels * 1.5);
			}
			else
			{
				Log.Error(string.Format("Could not get minimum buffer length. Format '{0}' is not supported.", formatName));
				// -1 means the format is not supported. CreateCustom turns this into an exception.
				return -1;
			}
		}

		/// <summary>
		/// Creates the custom.
		/// </summary>
		/// <returns>The video buffer.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="red">Red.</param>
		/// <param name="green">Green.</param>
		/// <param name="blue">Blue.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateCustom(int width, int height, int red, int green, int blue, string formatName)
		{
			return CreateCustom(width, height, red, green, blue, formatName, null);
		}

		/// <summary>
		/// Creates the custom.
		/// </summary>
		/// <returns>The video buffer.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="red">Red.</param>
		/// <param name="green">Green.</param>
		/// <param name="blue">Blue.</param>
		/// <param name="formatName">Format name.</param>
		/// <param name="buffer">Buffer.</param>
		public static VideoBuffer CreateCustom(int width, int height, int red, int green, int blue, string formatName, DataBuffer buffer)
		{
			// creates buffer and metadata
			int byteCount = GetMinimumBufferLength(width, height, formatName);
			if (byteCount == -1)
			{
				throw new Exception(string.Format("Could not create custom video buffer. Format '{0}' is not supported.", formatName));
			}
			// A supplied buffer may be larger than needed. Only the leading bytes are filled.
			if (buffer == null)
			{
				buffer = DataBuffer.Allocate(byteCount);
			}
			else
			{
				if (buffer.Length < byteCount)
				{
					throw new Exception(string.Format("Buffer too small. Minimum buffer length is {0} but buffer length is {1}.", byteCount.ToString(), buffer.Length.ToString()));
				}
			}

			// pattern
			bool isBgr = VideoFormat.BgrName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isRgb = VideoFormat.RgbName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isRgbType = isBgr || isRgb;
			bool isBgra = VideoFormat.BgraName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isRgba = VideoFormat.RgbaName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isAbgr = VideoFormat.AbgrName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isArgb = VideoFormat.ArgbName.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isRgbaType = isBgra || isRgba || isAbgr || isArgb;
			bool isI420 = VideoFormat.I420Name.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isYv12 = VideoFormat.Yv12Name.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isNv12 = VideoFormat.Nv12Name.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isNv21 = VideoFormat.Nv21Name.Equals(formatName, StringComparison.OrdinalIgnoreCase);
			bool isYuvType = isI420 || isYv12 || isNv12 || isNv21;

			int pixels = width * height;

			if (isRgbType)
			{
				// For gray colours every byte takes the same value, so a single fill replaces the
				// per-pixel loop.
				if (red == green && red == blue)
				{
					buffer.Set(BitAssistant.CastByte(red));
				}
				else
				{
					int index = 0;

					if (isBgr)
					{
						for (int i = 0; i < pixels; ++i)
						{
							buffer.Write8(blue, index++);
							buffer.Write8(green, index++);
							buffer.Write8(red, index++);
						}
					}
					else
					{
						for (int i = 0; i < pixels; ++i)
						{
							buffer.Write8(red, index++);
							buffer.Write8(green, index++);
							buffer.Write8(blue, index++);
						}
					}
				}
			}
			else if (isRgbaType)
			{
				int index = 0;
				int a = 0xff;
				if (isBgra)
				{
					for (int i = 0; i < pixels; ++i)
					{
						buffer.Write8(blue, index++);
						buffer.Write8(green, index++);
						buffer.Write8(red, index++);
						buffer.Write8(a, index++);
					}
				}
				else if (isRgba)
				{
					for (int i = 0; i < pixels; ++i)
					{
						buffer.Write8(red, index++);
						buffer.Write8(green, index++);
						buffer.Write8(blue, index++);
						buffer.Write8(a, index++);
					}
				}
				else if (isAbgr)
				{
					for (int i = 0; i < pixels; ++i)
					{
						buffer.Write8(a, index++);
						buffer.Write8(blue, index++);
						buffer.Write8(green, index++);
						buffer.Write8(red, index++);
					}
				}
				else if (isArgb)
				{
					for (int i = 0; i < pixels; ++i)
					{
						buffer.Write8(a, index++);
						buffer.Write8(red, index++);
						buffer.Write8(green, index++);
						buffer.Write8(blue, index++);
					}
				}
			}
			else if (isYuvType)
			{
				// When R, G and B are equal the chroma terms cancel to about zero, so U and V end
				// near 128, which is neutral.
				int y = (int)(0.299 * red + 0.587 * green + 0.110004 * blue);
				int u = (int)(-0.168736 * red -  0.331264 * green + 0.5 * blue) + 128;
				int v = (int)(0.5 * red - 0.418688 * green - 0.081312 * blue) + 128;

				int yOffset = pixels;
				
				// Y
				buffer.Set(BitAssistant.CastByte(y), 0, yOffset);

				// U and V
				if (isI420 || isYv12)
				{
					// Each chroma plane is pixels/4 bytes. vOffset is where U is written and
					// vvOffset is where V is written. For 4x4 I420, Y is bytes 0..15, U is 16..19
					// and V is 20..23; YV12 swaps U and V.
					int uvLength = pixels / 4;
					int uOffset = pixels / 4;
					int vOffset = yOffset;
					int vvOffset = yOffset + uOffset;
					if (isYv12)
					{
						vOffset = yOffset + uOffset;
						vvOffset = yOffset;
					}
					buffer.Set(BitAssistant.CastByte(u), vOffset, uvLength);
					buffer.Set(BitAssistant.CastByte(v), vvOffset, uOffset);
				}
				else if (isNv12 || isNv21)
				{
					// The interleaved chroma is pixels/2 bytes right after Y, written as pairs.
					// NV12 puts U first and NV21 puts V first.
					int uvLength = pixels / 2;
					int uvOffset = yOffset;
					int uOffset = 0;
					int vOffset = 1;
					if (isNv21)
					{
						uOffset = 1;
						vOffset = 0;
					}
					for (int i = uvOffset; i < yOffset + uvLength; i += 2)
					{
						buffer.Write8(u, i + uOffset);
						buffer.Write8(v, i + vOffset);
					}
				}
			}
			else
			{
				throw new Exception(string.Format("Could not create custom video buffer. Format '{0}' is not recognized.", formatName));
			}

			return new VideoBuffer(width, height, buffer, new VideoFormat(formatName));
		}

		/// <summary>
		/// Creates a black VideoBuffer.
		/// </summary>
		/// <returns>The black.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateBlack(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 0, 0, 0, formatName);
		}

		/// <summary>
		/// Creates a gray VideoBuffer.
		/// </summary>
		/// <returns>The gray.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateGray(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 128, 128, 128, formatName);
		}

		/// <summary>
		/// Creates a white VideoBuffer.
		/// </summary>
		/// <returns>The white.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateWhite(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 255, 255, 255, formatName);
		}

		/// <summary>
		/// Creates a red VideoBuffer.
		/// </summary>
		/// <returns>The red.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateRed(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 255, 0, 0, formatName);
		}

		/// <summary>
		/// Creates a green VideoBuffer.
		/// </summary>
		/// <returns>The green.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateGreen(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 0, 255, 0, formatName);
		}

		/// <summary>
		/// Creates a blue VideoBuffer.
		/// </summary>
		/// <returns>The blue.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateBlue(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 0, 0, 255, formatName);
		}

		/// <summary>
		/// Creates a dark red VideoBuffer.
		/// </summary>
		/// <returns>The dark red.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateDarkRed(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 128, 0, 0, formatName);
		}

		/// <summary>
		/// Creates a dark green VideoBuffer.
		/// </summary>
		/// <returns>The dark green.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateDarkGreen(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 0, 128, 0, formatName);
		}

		/// <summary>
		/// Creates a dark blue VideoBuffer.
		/// </summary>
		/// <returns>The dark blue.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateDarkBlue(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 0, 0, 128, formatName);
		}

		/// <summary>
		/// Creates a yellow VideoBuffer.
		/// </summary>
		/// <returns>The yellow.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateYellow(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 255, 255, 0, formatName);
		}

		/// <summary>
		/// Creates a magenta VideoBuffer.
		/// </summary>
		/// <returns>The magenta.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateMagenta(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 255, 0, 255, formatName);
		}

		/// <summary>
		/// Creates a cyan VideoBuffer.
		/// </summary>
		/// <returns>The cyan.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateCyan(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 0, 255, 255, formatName);
		}

		/// <summary>
		/// Creates the olive.
		/// </summary>
		/// <returns>The olive.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateOlive(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 128, 128, 0, formatName);
		}

		/// <summary>
		/// Creates a purple VideoBuffer.
		/// </summary>
		/// <returns>The purple.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreatePurple(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 128, 0, 128, formatName);
		}

		/// <summary>
		/// Creates a teal VideoBuffer.
		/// </summary>
		/// <returns>The teal.</returns>
		/// <param name="width">Width.</param>
		/// <param name="height">Height.</param>
		/// <param name="formatName">Format name.</param>
		public static VideoBuffer CreateTeal(int width, int height, string formatName)
		{
			return CreateCustom(width, height, 0, 128, 128, formatName);
		}

		private int GetYValueOffset(int index)
		{
			// Maps a row-major pixel index to a byte offset that skips row padding. With Width 4
			// and Stride 8, index 5 is row 1, column 1, at offset 9.
			return (index / Width) * Stride + (index % Width);
		}

		/// <summary>
		/// Given an index as if all pixels were stored in memory in row-major order, gets the YUV Y value at that position, or -1 if format not
		/// YUV.
		/// </summary>
		/// <returns>The Y value, or -1 if format not YUV.</returns>
		/// <param name="index">Index.</param>
		public int GetYValue(int index)
		{
			if (Format.IsYuvType)
			{
				return DataBuffer.Read8(GetYValueOffset(index));
			}
			return -1;
		}

		/// <summary>
		/// Sets the YUV Y value at the given location that would have represented the index as if
		/// all pixels were stored in memory in row-major order, or -1 if format not YUV.
		/// </summary>
		/// <returns>True if succeeded, false if format not YUV.</returns>
		/// <param name="yValue">Y value.</param>
		/// <param name="index">Index.</param>
		public bool SetYValue(int yValue, int index)
		{
			// The && short-circuits, so non-YUV buffers are never written and the call returns
			// false.
			return Format.IsYuvType && DataBuffer.Write8(yValue, GetYValueOffset(index));
		}

		private int GetUValueOffset(int index)
		{
			if (IsPacked)
			{
				if (IsI420 || IsYv12)
				{
					// In packed I420/YV12 the chroma rows are half width and half stride, and the
					// index counts chroma samples. With Width 4, Height 4 and Stride 4, U starts
					// at 16 and V at 20, and sample 3 lands 3 bytes into its plane.
					int uvedStride = Stride / 2;
					int uvedWidth = Width / 2;
					int uvOffset = (index / uvedWidth) * uvedStride + (index % uvedWidth);
					if (IsI420)
					{
						return Height * Stride + uvOffset;
					}
					// YV12 stores V first, so U starts after luma plus one quarter-size chroma
					// plane (5/4 of the luma size).
					return Height * Stride * 5 / 4 + uvOffset;
				}
				else
				{
					// Each NV chroma sample is a two-byte U/V pair, so the sample index is
					// doubled. NV12 puts U at the even byte.
					int i = index * 2;
					int cOffset = (i / Width) * Stride + (i % Width);
					if (IsNv12)
					{
						return Height * Stride + cOffset;
					}
					return Height * Stride + cOffset + 1;
				}
			}
			else
			{
				if (IsI420 || IsYv12)
				{
					int uWidth = Width / 2;
					if (IsI420)
					{
						// Planar offsets are relative to the plane's own buffer, so no luma size
						// is added.
						return (index / uWidth) * Strides[1] + (index % uWidth);
					}
					// YV12 keeps U in the third plane, so the third stride applies.
					return (index / uWidth) * Strides[2] + (index % uWidth);
				}
				else
				{
					int i = index * 2;
					int uStride = (i / Width) * Strides[1] + (i % Width);
					if (IsNv12)
					{
						return uStride;
					}
					return uStride + 1;
				}
			}
		}

		/// <summary>
		/// Given an index as if all pixels were stored in memory in row-major order, gets the YUV U value at that position, or -1 if format not
		/// YUV.
		/// </summary>
		/// <returns>The U value, or -1 if format not YUV.</returns>
		/// <param name="index">Index.</param>
		public int GetUValue(int index)
		{
			if (Format.IsYuvType)
			{
				if (IsPacked)
				{
					return DataBuffers[0].Read8(GetUValueOffset(index));
				}
				else if (IsYv12)
				{
					// Planar YV12 stores U in plane 2 and V in plane 1, the reverse of I420.
					return DataBuffers[2].Read8(GetUValueOffset(index));
				}
				else
				{
					return DataBuffers[1].Read8(GetUValueOffset(index));
				}
			}
			return -1;
		}

		/// <summary>
		/// Sets the YUV U value at the given location that would have represented the index as if
		/// all pixels were stored in memory in row-major order, or -1 if format not YUV.
		/// </summary>
		/// <returns>True if succeeded, false if format not YUV.</returns>
		/// <param name="uValue">U value.</param>
		/// <param name="index">Index.</param>
		public bool SetUValue(int uValue, int index)
		{
			if (Format.IsYuvType)
			{
				if (IsPacked)
				{
					return DataBuffers[0].Write8(uValue, GetUValueOffset(index));
				}
				else if (IsYv12)
				{
					return DataBuffers[2].Write8(uValue, GetUValueOffset(index));
				}
				else
				{
					return DataBuffers[1].Write8(uValue, GetUValueOffset(index));
				}
			}
			return false;
		}

		private int GetVValueOffset(int index)
		{
			if (IsPacked)
			{
				if (IsI420 || IsYv12)
				{
					int uvedStride = Stride / 2;
					int uvedWidth = Width / 2;
					int uvOffset = (index / uvedWidth) * uvedStride + (index % uvedWidth);
					if (IsI420)
					{
						// In packed I420, V follows the U plane; in YV12 it directly follows luma.
						return Height * Stride * 5 / 4 + uvOffset;
					}
					return Height * Stride + uvOffset;					
				}
				else
				{
					int i = index * 2;
					int cOffset = (i / Width) * Stride + (i % Width);
					if (IsNv12)
					{
						// NV12 puts V at the odd byte of each pair. NV21 swaps them.
						return Height * Stride + cOffset + 1;
					}
					return Height * Stride + cOffset;
				}
			}
			else
			{
				if (IsI420 || IsYv12)
				{
					int uvWidth = Width / 2;
					if (IsI420)
					{
						// Planar I420 keeps V in the third plane. YV12 keeps it in the second.
						return (index / uvWidth) * Strides[2] + (index % uvWidth);
					}
					return (index / uvWidth) * Strides[1] + (index % uvWidth);
				}
				else
				{
					int i = index * 2;
					int uvStride = (i / Width) * Strides[1] + (i % Width);
					if (IsNv12)
					{
						return uvStride + 1;
					}
					return uvStride;
				}
			}
		}

		/// <summary>
		/// Given an index as if all pixels were stored in memory in row-major order, gets the YUV V value at that position, or -1 if format not
		/// YUV.
		/// </summary>
		/// <returns>The V value, or -1 if format not YUV.</returns>
		/// <param name="index">Index.</param>
		public int GetVValue(int index)
		{
			if (Format.IsYuvType)
			{
				if (IsPacked)
				{
					return DataBuffers[0].Read8(GetVValueOffset(index));
				}
				else if (IsI420)
				{
					return DataBuffers[2].Read8(GetVValueOffset(index));
				}
				else
				{
					return DataBuffers[1].Read8(GetVValueOffset(index));
				}
			}
			return -1;
		}

		/// <summary>
		/// Sets the YUV V value at the given location that would have represented the index as if
		/// all pixels were stored in memory in row-major order, or -1 if format not YUV.
		/// </summary>
		/// <returns>True if succeeded, false if format not YUV.</returns>
		/// <param name="vValue">V value.</param>
		/// <param name="index">Index.</param>
		public bool SetVValue(int vValue, int index)
		{
			if(Format.IsYuvType)
			{
				if(IsPacked)
				{
					return DataBuffers[0].Write8(vValue, GetVValueOffset(index));
				}
				else if(IsI420)
				{
					return DataBuffers[2].Write8(vValue, GetVValueOffset(index));
				}
				else
				{
					return DataBuffers[1].Write8(vValue, GetVValueOffset(index));					
				}
			}
			return false;
		}

		private int GetRValueOffset(int index)
		{
			if(Format.IsRgb)
			{
				// The last term picks the channel's byte within a pixel. In RGB with Width 2 and
				// Stride 8, index 3 is row 1, column 1, and R sits at byte 11.
				return (index / Width) * Stride + (index % Width) * 3;
			}
			else if(Format.IsBgr)
			{
				return (index / Width) * Stride + (index % Width) * 3 + 2;
			}
			else if (Format.IsRgba)
			{
				return (index / Width) * Stride + (index % Width) * 4;
			}
			else if (Format.IsBgra)
			{
				return (index / Width) * Stride + (index % Width) * 4 + 2;
			}
			else if (Format.IsArgb)
			{
				return (index / Width) * Stride + (index % Width) * 4 + 1;
			}
			else if (Format.IsAbgr)
			{
				return (index / Width) * Stride + (index % Width) * 4 + 3;
			}
			
			return -1;
		}

		/// <summary>
		/// Given an index as if all pixels were stored in memory in row-major order, gets the RGB R value at that position, or -1 if format not
		/// RGB.
		/// </summary>
		/// <returns>The R value, or -1 if format not RGB.</returns>
		/// <param name="index">Index.</param>
		public int GetRValue(int index)
		{
			if(Format.IsRgbType || Format.IsRgbaType)
			{
				return DataBuffer.Read8(GetRValueOffset(index));
			}
			return -1;
		}

		/// <summary>
		/// Sets the RGB R value at the given location that would have represented the index as if
		/// all pixels were stored in memory in row-major order, or -1 if format not RGB.
		/// </summary>
		/// <returns>True if succeeded, false if format not RGB.</returns>
		/// <param name="rValue">R value.</param>
		/// <param name="index">Index.</param>
		public bool SetRValue(int rValue, int index)
		{
			return (Format.IsRgbType || Format.IsRgbaType) && DataBuffer.Write8(rValue, GetRValueOffset(index));
		}

		private int GetGValueOffset(int index)
		{
			if (Format.IsRgb || Format.IsBgr)
			{
				return (index / Width) * Stride + (index % Width) * 3 + 1;
			}
			else if (Format.IsRgba || Format.IsBgra)
			{
				return (index / Width) * Stride + (index % Width) * 4 + 1;
			}
			else if (Format.IsArgb || Format.IsAbgr)
			{
				return (index / Width) * Stride + (index % Width) * 4 + 2;
			}

			return -1;
		}

		/// <summary>
		/// Given an index as if all pixels were stored in memory in row-major order, gets the RGB G value at that position, or -1 if format not
		/// RGB.
		/// </summary>
		/// <returns>The G value, or -1 if format not RGB.</returns>
		/// <param name="index">Index.</param>
		public int GetGValue(int index)
		{
			if (Format.IsRgbType || Format.IsRgbaType)
			{
				return DataBuffer.Read8(GetGValueOffset(index));
			}
			return -1;
		}

		/// <summary>
		/// Sets the RGB G value at the given location that would have represented the index as if
		/// all pixels were stored in memory in row-major order, or -1 if format not RGB.
		/// </summary>
		/// <returns>True if succeeded, false if format not RGB.</returns>
		/// <param name="gValue">G value.</param>
		/// <param name="index">Index.</param>
		public bool SetGValue(int gValue, int index)
		{
			return (Format.IsRgbType || Format.IsRgbaType) && DataBuffer.Write8(gValue, GetGValueOffset(index));
		}

		private int GetBValueOffset(int index)
		{
			if (Format.IsRgb)
			{
				return (index / Width) * Stride + (index % Width) * 3 + 2;
			}
			else if (Format.IsBgr)
			{
				return (index / Width) * Stride + (index % Width) * 3;
			}
			else if (Format.IsRgba)
			{
				return (index / Width) * Stride + (index % Width) * 4 + 2;
			}
			else if (Format.IsBgra)
			{
				return (index / Width) * Stride + (index % Width) * 4;
			}
			else if (Format.IsArgb)
			{
				return (index / Width) * Stride + (index % Width) * 4 + 3;
			}
			else if (Format.IsAbgr)
			{
				return (index / Width) * Stride + (index % Width) * 4 + 1;
			}

			return -1;
		}

		/// <summary>
		/// Given an index as if all pixels were stored in memory in row-major order, gets the RGB B value at that position, or -1 if format not
		/// RGB.
		/// </summary>
		/// <returns>The B value, or -1 if format not RGB.</returns>
		/// <param name="index">Index.</param>
		public int GetBValue(int index)
		{
			if (Format.IsRgbType || Format.IsRgbaType)
			{
				return DataBuffer.Read8(GetBValueOffset(index));
			}
			return -1;
		}

		/// <summary>
		/// Sets the RGB B value at the given location that would have represented the index as if
		/// all pixels were stored in memory in row-major order, or -1 if format not RGB.
		/// </summary>
		/// <returns>True if succeeded, false if format not RGB.</returns>
		/// <param name="bValue">B value.</param>
		/// <param name="index">Index.</param>
		public bool SetBValue(int bValue, int index)
		{
			return (Format.IsRgbType || Format.IsRgbaType) && DataBuffer.Write8(bValue, GetBValueOffset(index));
		}

		private int GetAValueOffset(int index)
		{
			if (Format.IsRgba || Format.IsBgra)
			{
				return (index / Width) * Stride + (index % Width) * 4 + 3;
			}
			else if (Format.IsArgb || Format.IsAbgr)
			{
				return (index / Width) * Stride + (index % Width) * 4;
			}
			return -1;
		}

		/// <summary>
		/// Given an index as if all pixels were stored in memory in row-major order, gets the RGBA A value at that position, or 255 if format
		/// not RGBA (opaque).
		/// </summary>
		/// <returns>The A value, or 255 if format not RGBA (opaque).</returns>
		/// <param name="index">Index.</param>
		public int GetAValue(int index)
		{
			if (Format.IsRgbaType)
			{
				return DataBuffer.Read8(GetAValueOffset(index));
			}
			// Formats without alpha report opaque, so RGB-to-RGBA conversion produces fully opaque
			// pixels.
			return 255;
		}

		/// <summary>
		/// Sets the RGB A value at the given location that would have represented the index as if
		/// all pixels were stored in memory in row-major order, or -1 if format not RGBA.
		/// </summary>
		/// <returns>True if succeeded, false if format not RGBA.</returns>
		/// <param name="aValue">A value.</param>
		/// <param name="index">Index.</param>
		public bool SetAValue(int aValue, int index)
		{
			// For formats without alpha this writes nothing and returns false, so alpha is dropped
			// when converting to RGB.
			return Format.IsRgbaType && DataBuffer.Write8(aValue, GetAValueOffset(index));
		}

		/// <summary>
		/// Converts the buffer to the given format.
		/// </summary>
		/// <returns>The converted buffer.</returns>
		/// <param name="format">Format to convert to.</param>
		public VideoBuffer Convert(VideoFormat format)
		{
			return Convert(format, false);
		}

		/// <summary>
		/// Converts the buffer to the given format.
		/// </summary>
		/// <returns>The converted buffer.</returns>
		/// <param name="format">Format to convert to.</param>
		/// <param name="usePool">If set to <c>true</c>, will attempt to get result for conversion from DataBufferPool.</param>
		public VideoBuffer Convert(VideoFormat format, bool usePool)
		{
			// A null target, or one equivalent to the current format, returns this same instance.
			// Callers must not assume they get a new buffer.
			if (format == null || Format.IsEquivalent(format, false))
			{
				return this;
			}

			DataBuffer dataBuffer = null;
			if(usePool)
			{
				// The pooled buffer is sized for the target format, not the source.
				dataBuffer = _DataBufferPool.Take(CalculateByteCount(format, Width, Height));
			}
			return Convert(format, dataBuffer);
		}

		/// <summary>
		/// Converts the buffer to the given format.
		/// </summary>
		/// <returns>The converted buffer.</returns>
		/// <param name="format">Format to convert to.</param>
		/// <param name="dataBuffer">buffer to store result in.</param>
		public VideoBuffer Convert(VideoFormat format, DataBuffer dataBuffer)
		{
			// If either format is an encoded video format, this does not make sense
			if(!Format.IsRaw || !format.IsRaw)
			{
				throw new Exception("Cannot convert to or from encoded formats.");
			}

			if (dataBuffer == null)
			{
				// The new buffer gets the default strides for the target format, so its rows are
				// unpadded.
				dataBuffer = DataBuffer.Allocate(CalculateByteCount(format, Width, Height));
			}
			VideoBuffer newBuffer = new VideoBuffer(Width, Height, dataBuffer, format);
			if (Format.IsYuvType)
			{
				// get source y, u, v values in array
				int[] yValues, uValues, vValues;
				// Conversion goes through one int per sample, which costs memory proportional to
				// the pixel count.
				ReadYuv(out yValues, out uValues, out vValues);
				if (format.IsYuvType)
				{
					// target format is also yuv, so just write the values to the new buffer
					newBuffer.WriteYuv(yValues, uValues, vValues);
				}
				else
				{
					// biting the bullet, now going to convert from yuv to rgba
					int[] rValues, gValues, bValues, aValues;

					// converts y, u, v values to rgba values, and writes to the new buffer
					ConvertYuvToRgba(yValues, uValues, vValues, out rValues, out gValues, out bValues, out aValues);
					newBuffer.WriteRgba(rValues, gValues, bValues, aValues);
				}
			}
			else
			{
				int[] rValues, gValues, bValues, aValues;
				ReadRgba(out rValues, out gValues, out bValues, out aValues);
				if (format.IsYuvType)
				{
					int[] yValues, uValues, vValues;
					ConvertRgbaToYuv(rValues, gValues, bValues, aValues, out yValues, out uValues, out vValues);
					newBuffer.WriteYuv(yValues, uValues, vValues);
				}
				else
				{
					newBuffer.WriteRgba(rValues, gValues, bValues, aValues);
				}
			}
			return newBuffer;
		}

		private void ReadYuv(out int[] yValues, out int[] uValues, out int[] vValues)
		{
			int pixels = Width * Height;

			yValues = new int[pixels];
			// 4:2:0 carries one U and one V per 2x2 block, hence a quarter of the pixel count.
			uValues = new int[pixels / 4];
			vValues = new int[pixels / 4];

			for (int i = 0; i < pixels; ++i)
			{
				yValues[i] = GetYValue(i);
			}
			for (int i = 0; i < pixels / 4; ++i)
			{
				// U and V are quartered in 4:2:0 formats
				uValues[i] = GetUValue(i);
				vValues[i] = GetVValue(i);
			}
		}

		private void WriteYuv(int[] yValues, int[] uValues, int[] vValues)
		{
			for (int i = 0; i < yValues.Length; ++i)
			{
				SetYValue(yValues[i], i);
			}
			for (int i = 0; i < uValues.Length; ++i)
			{
				SetUValue(uValues[i], i);
			}
			for (int i = 0; i < vValues.Length; ++i)
			{
				SetVValue(vValues[i], i);
			}
		}

		private void ReadRgba(out int[] rValues, out int[] gValues, out int[] bValues, out int[] aValues)
		{
			int pixels = Width * Height;

			rValues = new int[pixels];
			gValues = new int[pixels];
			bValues = new int[pixels];
			aValues = new int[pixels];
			
			for (int i = 0; i < pixels; ++i)
			{
				rValues[i] = GetRValue(i);
				gValues[i] = GetGValue(i);
				bValues[i] = GetBValue(i);
				aValues[i] = GetAValue(i);
			}
		}

		private void WriteRgba(int[] rValues, int[] gValues, int[] bValues, int[] aValues)
		{
			int pixels = Width * Height;
			for (int i = 0; i < pixels; ++i)
			{
				SetRValue(rValues[i], i);
				SetGValue(gValues[i], i);
				SetBValue(bValues[i], i);
				SetAValue(aValues[i], i);
			}
		}

		private void ConvertRgbaToYuv(int[] rValues, int[] gValues, int[] bValues, int[] aValues, out int[] yValues, out int[] uValues, out int[] vValues)
		{
			int pixels = Width * Height;

			yValues = new int[pixels];
			uValues = new int[pixels / 4];
			vValues = new int[pixels / 4];

			// see https://en.wikipedia.org/wiki/YUV#Conversion_to.2Ffrom_RGB
			int pixelIndex = 0;
			int uvIndex = 0;

			for (int j = 0; j < Height; ++j)
			{
				for (int i = 0; i < Width; ++i)
				{
					int r = rValues[pixelIndex];
					int g = gValues[pixelIndex];
					int b = bValues[pixelIndex];
					double kr = 0.299;
					double kg = 0.587;
					double kb = 0.114;
					// The three weights sum to 1, so white (255,255,255) gives Y 255 and black
					// gives 0.
					yValues[pixelIndex] = Clamp(kr * r + kg * g + kb * b);

					if (i % 2 == 0 && j % 2 == 0)
					{
						int r00 = rValues[pixelIndex];
						int r10 = rValues[pixelIndex + 1];
						int r01 = rValues[pixelIndex + Width];
						int r11 = rValues[pixelIndex + Width + 1];
						int g00 = gValues[pixelIndex];
						int g10 = gValues[pixelIndex + 1];
						int g01 = gValues[pixelIndex + Width];
						int g11 = gValues[pixelIndex + Width + 1];
						int b00 = bValues[pixelIndex];
						int b10 = bValues[pixelIndex + 1];
						int b01 = bValues[pixelIndex + Width];
						int b11 = bValues[pixelIndex + Width + 1];

						// Each term is 0.5*(B - Y)/(1 - kb) + 128, so any gray pixel has neutral U
						// = 128. The V terms mirror this with R.
						double uvk00 = -0.5 * r00 * kr / (1.0 - kb) - 0.5 * g00 * kg / (1.0 - kb) + 0.5 * b00 + 128;
						double uvk10 = -0.5 * r10 * kr / (1.0 - kb) - 0.5 * g10 * kg / (1.0 - kb) + 0.5 * b10 + 128;
						double uvk01 = -0.5 * r01 * kr / (1.0 - kb) - 0.5 * g01 * kg / (1.0 - kb) + 0.5 * b01 + 128;
						double uvk11 = -0.5 * r11 * kr / (1.0 - kb) - 0.5 * g11 * kg / (1.0 - kb) + 0.5 * b11 + 128;
						double vvk00 = 0.5 * r00 - 0.5 * g00 * kg / (1.0 - kr) - 0.5 * b00 * kb / (1.0 - kr) + 128;
						double vvk10 = 0.5 * r10 - 0.5 * g10 * kg / (1.0 - kr) - 0.5 * b10 * kb / (1.0 - kr) + 128;
						double vvk01 = 0.5 * r01 - 0.5 * g01 * kg / (1.0 - kr) - 0.5 * b01 * kb / (1.0 - kr) + 128;
						double vvk11 = 0.5 * r11 - 0.5 * g11 * kg / (1.0 - kr) - 0.5 * b11 * kb / (1.0 - kr) + 128;

						uValues[uvIndex] = Clamp((uvk00 + uvk10 + uvk01 + uvk11) / 4.0);
						vValues[uvIndex] = Clamp((vvk00 + vvk10 + vvk01 + vvk11) / 4.0);
						++uvIndex;
					}
					++pixelIndex;
				}
			}
		}

		private void ConvertYuvToRgba(int[] yValues, int[] uValues, int[] vValues, out int[] rValues, out int[] gValues, out int[] bValues, out int[] aValues)
		{
			int pixels = Width * Height;

			rValues = new int[pixels];
			gValues = new int[pixels];
			bValues = new int[pixels];
			aValues = new int[pixels];

			// see https://en.wikipedia.org/wiki/YUV#Conversion_to.2Ffrom_RGB
			for (int i = 0; i < pixels; ++i)
			{
				// unquarter
				int uvIndex = (i / Width / 2) * (Width / 2) + (i % Width) / 2;

				int y = yValues[i];
				int u = uValues[uvIndex];
				int v = vValues[uvIndex];

				double kr = 0.299;
				double kg = 0.587;
				double kb = 0.114;

				// saturate the R, G, B values to 0 or 255 (if outside of range)
				rValues[i] = Clamp(y + 2 * (v - 128) * (1.0 - kr));
				gValues[i] = Clamp(y - 2 * (u - 128) * (1.0 - kb) * kb / kg - 2 * (v - 128) * (1.0 - kr) * kr / kg);
				bValues[i] = Clamp(y + 2 * (u - 128) * (1.0 - kb));
				aValues[i] = 255;
			}
		}

		private static int Clamp(double value)
		{
			// Rounded, then held to 0..255, so -3.2 becomes 0 and 300 becomes 255.
			return MathAssistant.Max(0, MathAssistant.Min(255, (int)MathAssistant.Round(value)));
		}

		private static int CalculateByteCount(VideoFormat format, int width, int height)
		{
			if (format.IsYuvType)
			{
				// assume format 420
				return (int)((width * height) * 3.0 / 2.0);
			}
			else if (format.IsRgbType)
			{
				return (width * height * 3);
			}
			else if (format.IsRgbaType)
			{
				return (width * height * 4);
			}
			return -1;
		}

		/// <summary>
		/// Packing can reuse memory only when every plane lies in the same backing array and each
		/// starts exactly where the one before it ends.
		/// </summary>
		private static bool CanPackWithoutCopy(DataBuffer[] dataBuffers)
		{
			var theData = dataBuffers[0].Data;
			var theIndex = dataBuffers[0].Index;
			var theLength = dataBuffers[0].Length;

			for (int i = 1; i < dataBuffers.Length; i++)
			{
				var buff = dataBuffers[i];
				if (buff.Data != theData)
				{
					return false;
				}

				if (buff.Index != theIndex + theLength)
				{
					return false;
				}

				theIndex = buff.Index;
				theLength = buff.Length;
			}

			return true;
		}

		/// <summary>
		/// If the video buffer is planar, returns a copy of the buffer with all of the planes in
		/// a single buffer (packed). YUV formats are packed.
		/// </summary>
		/// <returns>The packed video buffer.</returns>
		public VideoBuffer ToPacked()
		{
			return ToPacked(false);
		}

		/// <summary>
		/// If the video buffer is planar, returns a copy of the buffer with all of the planes in
		/// a single buffer (packed). YUV formats are packed.
		/// </summary>
		/// <returns>The packed video buffer.</returns>
		/// <param name="usePool">If set to <c>true</c>, will attempt to get buffer for result from DataBufferPool.</param>
		public VideoBuffer ToPacked(bool usePool)
		{
			// Non-YUV or already packed buffers return this same instance, not a copy.
			if (!IsYuvType || DataBuffers.Length <= 1)
			{
				return this;
			}
			
			var clone = Clone();
			var dataBuffers = clone.DataBuffers;
			var strides = clone.Strides;

			if (CanPackWithoutCopy(dataBuffers))
			{
				var theLength = 0;
				foreach (var dataBuffer in dataBuffers)
				{
					theLength += dataBuffer.Length;
				}

				var theBuffer = dataBuffers[0];
				// Widening the first plane's length to cover all the planes turns it into one
				// packed view without copying any bytes.
				theBuffer.Length = theLength;
				clone.DataBuffer = theBuffer;
			}
			else
			{
				// The size assumes 4:2:0 using the luma stride: stride 640 and height 480 need
				// 460800 bytes.
				int bufferByteCount = strides[0] * clone.Height * 3 / 2;
				DataBuffer buffer; 
				if(usePool)
				{
					buffer = _DataBufferPool.Take(bufferByteCount);
				}
				else
				{
					buffer = DataBuffer.Allocate(bufferByteCount);
				}

				var index = 0;
				foreach (var dataBuffer in dataBuffers)
				{
					// Planes are appended in their stored order, so I420 becomes Y,U,V and YV12
					// becomes Y,V,U in the packed buffer.
					buffer.Write(dataBuffer, index, out index);
				}
				clone.DataBuffer = buffer;
			}

			// A packed buffer keeps only the luma stride. The offset helpers derive the chroma
			// strides from it.
			clone.Stride = strides[0];

			return clone;
		}

		/// <summary>
		/// Returns a copy of the buffer as planar (single plane) if the buffer is a YUV format.
		/// </summary>
		/// <returns>The planar video buffer.</returns>
		public VideoBuffer ToPlanar()
		{
			// Non-YUV buffers, or buffers already split into planes, return this same instance.
			if (!IsYuvType || DataBuffers.Length > 1)
			{
				return this;
			}

			var clone = Clone();
			var dataBuffer = clone.DataBuffer;
			var stride = clone.Stride;

			if (clone.IsI420 || clone.IsYv12)
			{
				int yStride = stride;
				int uStride = stride / 2;
				int vStride = stride / 2;
				// The luma plane is stride*height bytes, and each 4:2:0 chroma plane is a quarter
				// of that. Stride 640 and height 480 give 307200 bytes of Y and 76800 each of U
				// and V.
				int yLength = stride * clone.Height;
				int uLength = yLength / 4;
				int vLength = yLength / 4;
				int offset = 0;
				if (clone.IsI420)
				{
					int uOffset = yLength;
					int vOffset = yLength + uLength;
					clone.DataBuffers = new DataBuffer[] { dataBuffer.Subset(offset, yLength), dataBuffer.Subset(uOffset, uLength), dataBuffer.Subset(vOffset, vLength) };
					clone.Strides = new int[] { yStride, uStride, vStride };
				}
				else
				{
					int vOffset = yLength;
					int uOffset = yLength + vLength;
					// YV12 keeps V before U in both the buffers and the strides, matching
					// GetUValue reading plane 2 and GetVValue reading plane 1.
					clone.DataBuffers = new DataBuffer[] { dataBuffer.Subset(offset, yLength), dataBuffer.Subset(vOffset, vLength), dataBuffer.Subset(uOffset, uLength) };
					clone.Strides = new int[] { yStride, vStride, uStride };
				}
			}
			else
			{
				int yStride = stride;
				int uvStride = stride;
				int yLength = stride * clone.Height;
				// The interleaved UV plane has the full luma stride but half the rows, so it is
				// half the luma size.
				int uvLength = yLength / 2;
				int offset = 0;
				int uvOffset = yLength;
				clone.DataBuffers = new DataBuffer[] { dataBuffer.Subset(offset, yLength), dataBuffer.Subset(uvOffset, uvLength) };
				clone.Strides = new int[] { yStride, uvStride };
			}

			return clone;
		}

		/// <summary>
		/// Exports the object to a JSON string.
		/// </summary>
		/// <returns>The JSON string.</returns>
		public string ToJson()
		{
			return ToJson(this);
		}

		/// <summary>
		/// Exports the object to a JSON string.
		/// </summary>
		/// <returns>The JSON string.</returns>
		/// <param name="videoBuffer">Video buffer.</param>
		public static string ToJson(VideoBuffer videoBuffer)
		{
			return JsonSerializer.SerializeObject(videoBuffer, (VideoBuffer obj, Dictionary<string, string> jsonObject) =>
			{
				jsonObject["width"] = JsonSerializer.SerializeInteger(videoBuffer.Width);
				jsonObject["height"] = JsonSerializer.SerializeInteger(videoBuffer.Height);
				jsonObject["strides"] = JsonSerializer.SerializeIntegerArray(videoBuffer.Strides);
				jsonObject["orientation"] = JsonSerializer.SerializeInteger(videoBuffer.Orientation);
				jsonObject["horizontalMirror"] = JsonSerializer.SerializeBoolean(videoBuffer.HorizontallyMirrored);
				jsonObject["verticalMirror"] = JsonSerializer.SerializeBoolean(videoBuffer.VerticallyMirrored);
				jsonObject["isMuted"] = JsonSerializer.SerializeBoolean(videoBuffer.IsMuted);
				jsonObject["dataBuffers"] = DataBuffer.ToJsonArray(videoBuffer.DataBuffers);
				jsonObject["format"] = VideoFormat.ToJson(videoBuffer.Format);
			}
			);
		}

		/// <summary>
		/// Imports the object from a JSON string.
		/// </summary>
		/// <returns>The object.</returns>
		/// <param name="videoBufferJson">Video buffer JSON.</param>
		public static VideoBuffer FromJson(string videoBufferJson)
		{
			return JsonSerializer.DeserializeObject(videoBufferJson, () =>
			{
				return new VideoBuffer();
			}, (VideoBuffer videoBuffer, string name, string valueJson) =>
			{
				switch (name)
				{
					case "width":
						// Imported values go through the setters, so odd sizes are lowered to even
						// here too.
						videoBuffer.Width = (int)JsonSerializer.DeserializeInteger(valueJson);
						break;
					case "height":
						videoBuffer.Height = (int)JsonSerializer.DeserializeInteger(valueJson);
						break;
					case "strides":
						videoBuffer.Strides = JsonSerializer.DeserializeIntegerArray(valueJson);
						break;
					case "orientation":
						// An orientation that is not a quarter turn throws while importing.
						videoBuffer.Orientation = (int)JsonSerializer.DeserializeInteger(valueJson);
						break;
					case "horizontalMirror":
						videoBuffer.HorizontallyMirrored = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "verticalMirror":
						videoBuffer.VerticallyMirrored = (bool)JsonSerializer.DeserializeBoolean(valueJson);
						break;
					case "isMuted":
						// The muted flag is restored through SetIsMuted because IsMuted has no
						// setter.
						videoBuffer.SetIsMuted((bool)JsonSerializer.DeserializeBoolean(valueJson));
						break;
					case "dataBuffers":
						videoBuffer.DataBuffers = DataBuffer.FromJsonArray(valueJson);
						break;
					case "format":
						videoBuffer.Format = VideoFormat.FromJson(valueJson);
						break;
				}
			}
			);
		}

		/// <summary>
		/// Exports an array of objects to a JSON string.
		/// </summary>
		/// <returns>The JSON string.</returns>
		/// <param name="videoBuffers">Video buffers.</param>
		public static string ToJsonArray(VideoBuffer[] videoBuffers)
		{
			return JsonSerializer.SerializeObjectArray(videoBuffers,
				(videoBuffer) => { return ToJson(videoBuffer); }
			);
		}

		/// <summary>
		/// Imports an array of objects from a JSON string.
		/// </summary>
		/// <returns>The object array.</returns>
		/// <param name="videoBuffersJson">Video buffers JSON.</param>
		public static VideoBuffer[] FromJsonArray(string videoBuffersJson)
		{
			List<VideoBuffer> ret = JsonSerializer.DeserializeObjectArray(videoBuffersJson,
				(String videoBufferJson) => { return FromJson(videoBufferJson); }
			);
			// A null array in the JSON yields null, not an empty array.
			if (ret == null)
			{
				return null;
			}
			return ret.ToArray();
		}

		/// <summary>
		/// A single pool is shared by every VideoBuffer for pooled conversion and packing.
		/// </summary>
		private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(VideoBuffer));
	}
}
