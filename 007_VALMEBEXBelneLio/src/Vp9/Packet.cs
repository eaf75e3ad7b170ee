/*
 * Models the VP9 RTP payload descriptor. Wrap parses an incoming packet's descriptor bit by bit
 * with the stream set to big-endian, keeps the flag bits and the picture ID, reads past every
 * other optional field, and leaves the remaining bytes as Payload. In the other direction, the
 * packetizer builds a Packet from a payload and a start flag, and Buffer prepends a generated
 * descriptor to that payload. Optional fields are read only on the parsing path; the generating
 * path writes only the eight flag bits.
 */
using System;
using System.Linq;

namespace VALMEBEX.BelneLio.Vp9
{
	internal class Packet
	{
		public bool PictureIDPresent { get; set; }
		public bool InterPicturePredictedLayerFrame { get; set; }
		public bool LayerIndicesPresent { get; set; }
		public bool FlexibleMode { get; set; }
		public bool StartOfLayerFrame { get; set; }
		public bool EndOfLayerFrame { get; set; }
		public bool ScalabilityStructurePresent { get; set; }
		public bool ReservedBit
		{
			get
			{
				return false;
			}
		}
		public bool ExtendedPictureID { get; set; }
		public short PictureID { get; set; }

		public int FixedHeaderLength
		{
			get
			{
				return 1;
			}
		}

		/// <summary>
		/// Counts one byte when PictureIDPresent is set and one more when ExtendedPictureID is set,
		/// so a short picture ID adds 1 and an extended one adds 2; no other optional field is
		/// counted.
		/// </summary>
		public int VariableHeaderLength
		{
			get
			{
				return (PictureIDPresent ? 1 : 0) + (ExtendedPictureID ? 1 : 0);
			}
		}

		public int HeaderLength
		{
			get
			{
				return FixedHeaderLength + VariableHeaderLength;
			}
		}

		/// <summary>
		/// The header is generated on the first read and kept in Header, so flag changes made after
		/// that read do not alter it.
		/// </summary>
		public DataBuffer Buffer
		{
			get
			{
				if (Header == null)
				{
					GenerateHeader();
				}
				return Header.Append(Payload);
			}
		}

		public DataBuffer Header { get; private set; }

		public DataBuffer Payload { get; set; }

		public Packet()
		{ }

		public Packet(DataBuffer payload, bool startOfLayerFrame)
		{
			Payload = payload;
			StartOfLayerFrame = startOfLayerFrame;
		}

		public Packet(DataBuffer payload, bool startOfPartition, byte partitionIndex)
			: this(payload, startOfPartition)
		{ }

		public static Packet Wrap(DataBuffer packetBuffer)
		{
			var stream = new DataBufferStream(packetBuffer);
			stream.Buffer.LittleEndian = false;
			return ExtractV02(packetBuffer, stream);
		}

		/// <summary>
		/// The order of the Read calls is the wire format. Moving or dropping any read, even one
		/// whose value is discarded, shifts every later field and the start of the payload.
		/// </summary>
		private static Packet ExtractV02(DataBuffer packetBuffer, DataBufferStream stream)
		{
			Packet message = new Packet();
			message.PictureIDPresent = stream.Read1();
			message.InterPicturePredictedLayerFrame = stream.Read1();
			message.LayerIndicesPresent = stream.Read1();
			message.FlexibleMode = stream.Read1();
			message.StartOfLayerFrame = stream.Read1();
			message.EndOfLayerFrame = stream.Read1();
			message.ScalabilityStructurePresent = stream.Read1();
			// Consumed only to finish the first byte; the value is ignored.
			bool reservedBit = stream.Read1();

			// The M bit selects a 15-bit or 7-bit picture ID, so together with that bit this block
			// takes two bytes or one.
			if (message.PictureIDPresent)
			{
				message.ExtendedPictureID = stream.Read1();
				if (message.ExtendedPictureID)
				{
					message.PictureID = (short)stream.Read15();
				}
				else
				{
					message.PictureID = (short)stream.Read7();
				}
			}
			// Layer indices take one byte, plus a TL0PICIDX byte in non-flexible mode. These
			// values are read only to advance the stream.
			if (message.LayerIndicesPresent)
			{
				byte temporalLayerId = (byte)stream.Read3();
				bool switchingPoint = stream.Read1();
				byte spatialLayerId = (byte)stream.Read3();
				bool homogeneity = stream.Read1();

				if (!message.FlexibleMode)
				{
					byte tl0PicIdx = (byte)stream.Read8();
				}
			}
			// In flexible mode an inter-predicted frame carries one or more reference bytes. Each
			// byte holds a 7-bit difference and a bit saying another byte follows, so the loop
			// runs until that bit is clear.
			if (message.InterPicturePredictedLayerFrame && message.FlexibleMode)
			{
				bool nBit = false;
				do
				{
					short pDiff = (short)stream.Read7();
					nBit = stream.Read1();
				} while (nBit);
			}
			if (message.ScalabilityStructurePresent)
			{
				// The spatial layer count is stored minus one, so a stored 0 means one layer.
				int spatialLayerCount = stream.Read3() + 1;
				bool resolutionPresent = stream.Read1();
				bool groupPresent = stream.Read1();

				var zeros = stream.Read3();
				// The three bits after the two flags must be zero for this version. Any other
				// value throws instead of parsing a layout this code does not handle.
				if (zeros != 0)
				{
					throw new Exception("VP9 RTP Scalability Structure failed sanity check for spec version 02.");
				}

				// Each spatial layer carries a 16-bit width and a 16-bit height; for example,
				// three layers take 12 bytes.
				if (resolutionPresent)
				{
					for (int i = 0; i < spatialLayerCount; i++)
					{
						var width = stream.Read16();
						var height = stream.Read16();
					}
				}

				if (groupPresent)
				{
					byte groupCount = (byte)stream.Read8();
					for (int i = 0; i < groupCount; i++)
					{
						byte temporalLayerId = (byte)stream.Read3();
						bool switchingPoint = stream.Read1();
						byte numberOfDependantFrames = (byte)stream.Read2();

						// After the 6 bits of temporal id, switching flag and reference count, the
						// stream moves to the next byte, so the reference bytes are read from a
						// byte boundary.
						stream.NextByte();
						for (int j = 0; j < numberOfDependantFrames; j++)
						{
							byte dependantFrame = (byte)stream.Read8();
						}
					}
				}
			}
			// Every branch above consumes whole bytes, so Position is the first payload byte. For
			// example, with only the picture-ID flag set and a short picture ID, the payload
			// starts at offset 2.
			message.Payload = packetBuffer.Subset(stream.Position);
			return message;
		}

		/// <summary>
		/// Writes the eight flag bits of byte 0 in descriptor order: bit 0 is PictureIDPresent and
		/// bit 7 is the reserved bit, which is always false.
		/// </summary>
		private void GenerateHeader()
		{
			Header = DataBuffer.Allocate(HeaderLength);
			Header.Write1(PictureIDPresent, byteIndex: 0, bitIndex: 0);
			Header.Write1(InterPicturePredictedLayerFrame, byteIndex: 0, bitIndex: 1);
			Header.Write1(LayerIndicesPresent, byteIndex: 0, bitIndex: 2);
			Header.Write1(FlexibleMode, byteIndex: 0, bitIndex: 3);
			Header.Write1(StartOfLayerFrame, byteIndex: 0, bitIndex: 4);
			Header.Write1(EndOfLayerFrame, byteIndex: 0, bitIndex: 5);
			Header.Write1(ScalabilityStructurePresent, byteIndex: 0, bitIndex: 6);
			Header.Write1(ReservedBit, byteIndex: 0, bitIndex: 7);
		}
	}
}
