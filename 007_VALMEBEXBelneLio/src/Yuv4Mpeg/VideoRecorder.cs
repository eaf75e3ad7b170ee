/*
 * Writes raw I420 frames into a YUV4MPEG2 file. DoWriteHeader writes a fixed-width header with
 * zero placeholders for width, height and frame rate. DoWrite records the first frame's size and
 * the first and last timestamps, then appends a FRAME line and the raw bytes. DoUpdateHeader
 * overwrites the placeholders in place at hard-coded byte offsets, so the header layout must stay
 * exactly as written.
 */
using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Yuv4Mpeg
{
	public class VideoRecorder : BelneLio.VideoRecorder
	{
		private VideoFormat _InputFormat;
		private int _FrameCount;

		/// <summary>
		/// -1 means no frame yet. The first frame's dimensions become the header values, and later
		/// frames are compared against them.
		/// </summary>
		private int _HeaderWidth = -1;
		private int _HeaderHeight = -1;

		/// <summary>
		/// Timestamps in clock ticks of the I420 format; the span between the first and last one
		/// drives the frame rate in DoUpdateHeader.
		/// </summary>
		private long _FirstPresentationTimestamp = -1;
		private long _LastPresentationTimestamp = -1;

		public VideoRecorder(string path) 
			: base(path)
		{
			_InputFormat = VideoFormat.I420;
		}

		protected override bool DoWrite(VideoBuffer buffer, long presentationTimestamp)
		{
			if (_HeaderWidth == -1)
			{
				_HeaderWidth = buffer.Width;
			}
			if (_HeaderHeight == -1)
			{
				_HeaderHeight = buffer.Height;
			}

			if (_FirstPresentationTimestamp == -1)
			{
				_FirstPresentationTimestamp = presentationTimestamp;
			}
			_LastPresentationTimestamp = presentationTimestamp;

			_FrameCount++;
			
			var buff = buffer.DataBuffer;

			if (File != null)
			{
				this.FileStream.Write8((byte)'F');
				this.FileStream.Write8((byte)'R');
				this.FileStream.Write8((byte)'A');
				this.FileStream.Write8((byte)'M');
				this.FileStream.Write8((byte)'E');

				// A frame whose size differs from the header's gets its own W or H parameter; for
				// example, a 320-wide frame after a 640-wide first frame is written as FRAME W320.
				if (buffer.Width != _HeaderWidth)
				{
					this.FileStream.Write8((byte)' ');
					this.FileStream.Write8((byte)'W');
					string str = buffer.Width.ToString();
					for (int ii = 0; ii < str.Length; ii++)
					{
						this.FileStream.Write8(str[ii]);
					}
				}

				if (buffer.Height != _HeaderHeight)
				{
					this.FileStream.Write8((byte)' ');
					this.FileStream.Write8((byte)'H');
					string str = buffer.Height.ToString();
					for (int ii = 0; ii < str.Length; ii++)
					{
						this.FileStream.Write8(str[ii]);
					}
				}
			
				// The newline ends the frame header, and the raw plane bytes follow directly with
				// no length field.
				this.FileStream.Write8((byte)'\n');
				this.FileStream.Write(buff.Data, buff.Index, buff.Length);
			}
			return true;
		}

		protected override void DoWriteHeader()
		{
			// Every placeholder has a fixed width, four digits for W and H and two for the F
			// numerator, so DoUpdateHeader can overwrite them without shifting any byte.
			DataBufferStream stream = new DataBufferStream(32);
			stream.Write8((byte)'Y');
			stream.Write8((byte)'U');
			stream.Write8((byte)'V');
			stream.Write8((byte)'4');
			stream.Write8((byte)'M');
			stream.Write8((byte)'P');
			stream.Write8((byte)'E');
			stream.Write8((byte)'G');
			stream.Write8((byte)'2');
			stream.Write8((byte)' ');
			// W is at byte 10, so its digits occupy offsets 11 to 14.
			stream.Write8((byte)'W');
			stream.Write8((byte)'0');
			stream.Write8((byte)'0');
			stream.Write8((byte)'0');
			stream.Write8((byte)'0');
			stream.Write8((byte)' ');
			// H is at byte 16, so its digits occupy offsets 17 to 20.
			stream.Write8((byte)'H');
			stream.Write8((byte)'0');
			stream.Write8((byte)'0');
			stream.Write8((byte)'0');
			stream.Write8((byte)'0');
			stream.Write8((byte)' ');
			// F is at byte 22, with numerator digits at offsets 23 and 24; the denominator is
			// fixed at 1.
			stream.Write8((byte)'F');
			stream.Write8((byte)'0');
			stream.Write8((byte)'1');
			stream.Write8((byte)':');
			stream.Write8((byte)'1');
			stream.Write8((byte)' ');
			stream.Write8((byte)'I');
			stream.Write8((byte)'p');
			stream.Write8((byte)' ');
			stream.Write8((byte)'A');
			stream.Write8((byte)'1');
			stream.Write8((byte)':');
			stream.Write8((byte)'1');
			stream.Write8((byte)' ');
			stream.Write8((byte)'C');
			stream.Write8((byte)'4');
			stream.Write8((byte)'2');
			stream.Write8((byte)'0');
			stream.Write8((byte)'\n');

			if (File != null)
			{
				this.FileStream.Write(stream.Buffer.ToArray());
			}
		}

		protected override void DoUpdateHeader()
		{
            if (File != null)
            {
                // For example, width 640 is padded to 0640 and written over the placeholder at
                // offsets 11 to 14.
                int width = _HeaderWidth;
                if (width != -1)
                {
                    var stringWidth = IntToPaddedString(width, 4);

                    this.FileStream.Write8To(11, stringWidth[0]);
                    this.FileStream.Write8To(12, stringWidth[1]);
                    this.FileStream.Write8To(13, stringWidth[2]);
                    this.FileStream.Write8To(14, stringWidth[3]);
                }

                int height = _HeaderHeight;
                if (height != -1)
                {
                    var stringHeight = IntToPaddedString(height, 4);

                    this.FileStream.Write8To(17, stringHeight[0]);
                    this.FileStream.Write8To(18, stringHeight[1]);
                    this.FileStream.Write8To(19, stringHeight[2]);
                    this.FileStream.Write8To(20, stringHeight[3]);
                }

                var firstPresentationTimestamp = _FirstPresentationTimestamp;
                if (firstPresentationTimestamp != -1)
                {
                    var lastPresentationTimestamp = _LastPresentationTimestamp;
                    if (lastPresentationTimestamp != -1)
                    {
                        var frameCount = _FrameCount;
                        if (frameCount != 0)
                        {
                            // Frame rate is intervals divided by elapsed seconds. With a clock
                            // rate of 90000, 31 frames whose timestamps span 270000 ticks give 30
                            // / 3 = 10, written as 10. A single frame or identical timestamps give
                            // no positive span, and the F placeholder stays 01.
                            double clockSeconds = (lastPresentationTimestamp - firstPresentationTimestamp) / (double)(_InputFormat.ClockRate);
                            if (clockSeconds > 0)
                            {
                                var frameRate = IntToPaddedString((int)MathAssistant.Round((frameCount - 1) / clockSeconds), 2);

                                this.FileStream.Write8To(23, frameRate[0]);
                                this.FileStream.Write8To(24, frameRate[1]);
                            }
                        }
                    }
                }
            }
		}

		private static ILog _log = Log.GetLogger(typeof(VideoRecorder));

		/// <summary>
		/// Left-pads the value with zeros up to length; a value that is already long enough is
		/// returned as is.
		/// </summary>
		private static string IntToPaddedString(int value, int length)
		{
			var str = value.ToString();
			while(str.Length < length)
			{
				str = "0" + str;
			}
			return str;
		}
	}
}
