/*
 * Records PCM, PCMU or PCMA audio into a WAVE file. The constructor picks the codec from the input
 * format and rejects any other. DoWriteHeader writes a 44-byte header with a zero data size,
 * DoWrite appends raw sample bytes and sums their length, and DoUpdateHeader patches the two size
 * fields from that sum. File and FileStream come from the base recorder, and every write is
 * skipped while File is null.
 */
using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Wave
{
	public class AudioRecorder : BelneLio.AudioRecorder
	{
		private AudioFormat _InputFormat;

		private bool _IsPcmu;
		private bool _IsPcma;
		private bool _IsPcm;

		private long _DataSize;

		/// <summary>
		/// Length of the header DoWriteHeader writes. The RIFF size field is this value minus the 8
		/// bytes of the RIFF id and size, so 36 before any data.
		/// </summary>
		private long _HeaderSize = 44;

		public AudioRecorder(string path, AudioFormat inputFormat)
			: base(path)
		{
			_InputFormat = inputFormat;

			if (inputFormat.IsPcmu)
			{
				_IsPcmu = true;
			}
			else if (inputFormat.IsPcma)
			{
				_IsPcma = true;
			}
			else if (inputFormat.IsPcm)
			{
				_IsPcm = true;
			}
			else
			{
				throw new Exception($"WAVE audio recorder does not support the '{inputFormat.Name}' codec.");
			}
		}

		protected override bool DoWrite(AudioBuffer buffer, long presentationTimestamp)
		{
			var buff = buffer.DataBuffer;

			if (File != null)
			{
				// Counted only for bytes actually written, so the patched sizes match what is in
				// the file.
				_DataSize += buff.Length;

				this.FileStream.Write(buff.Data, buff.Index, buff.Length);
			}

			return true;
		}

		protected override void DoWriteHeader()
		{
			var stream = new DataBufferStream(44, true);
			stream.Write8((byte)'R');
			stream.Write8((byte)'I');
			stream.Write8((byte)'F');
			stream.Write8((byte)'F');
			// Placeholder RIFF size of 36; this and the zero data size below are overwritten by
			// DoUpdateHeader.
			stream.Write32(_HeaderSize - 8);
			stream.Write8((byte)'W');
			stream.Write8((byte)'A');
			stream.Write8((byte)'V');
			stream.Write8((byte)'E');
			stream.Write8((byte)'f');
			stream.Write8((byte)'m');
			stream.Write8((byte)'t');
			stream.Write8(0x20);
			stream.Write32(16);
			var bitsPerSample = 0;
			// WAVE format tags: 1 is 16-bit linear PCM, 7 is mu-law and 6 is A-law, the last two
			// at 8 bits.
			if (_IsPcm)
			{
				stream.Write16(1);
				bitsPerSample = 16;
			}
			else if (_IsPcmu)
			{
				stream.Write16(7);
				bitsPerSample = 8;
			}
			else if (_IsPcma)
			{
				stream.Write16(6);
				bitsPerSample = 8;
			}
			stream.Write16((short)_InputFormat.ChannelCount);
			stream.Write32(_InputFormat.ClockRate);
			// Byte rate is the sample rate times the block size. For example, mono PCMU at 8000 Hz
			// gives 8000 bytes a second with block align 1, and stereo PCM at 48000 Hz gives
			// 192000 with block align 4.
			stream.Write32(_InputFormat.ClockRate * _InputFormat.ChannelCount * (bitsPerSample / 8));
			stream.Write16((short)(_InputFormat.ChannelCount * (bitsPerSample / 8)));
			if(_IsPcm)
			{
				stream.Write16((short)bitsPerSample);
			}
			else
			{
				stream.Write16((short)bitsPerSample);
			}
			stream.Write8((byte)'d');
			stream.Write8((byte)'a');
			stream.Write8((byte)'t');
			stream.Write8((byte)'a');
			stream.Write32(0);

			if(File != null)
			{
				this.FileStream.Write(stream.Buffer.ToArray());
			}
		}

		protected override void DoUpdateHeader()
		{
			if (File != null)
			{
				// Offset 4 holds the RIFF size (36 plus the data bytes) and offset 40 the data
				// chunk size; for example, 16000 data bytes give 16036 and 16000.
				this.FileStream.Write32To(4, _HeaderSize - 8 + _DataSize);
				this.FileStream.Write32To(40, _DataSize);
			}
		}
	}
}
