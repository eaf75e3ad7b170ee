/*
 * Wraps an RTP header extension that is already encoded: the id bytes choose the one-byte or
 * two-byte form and the app bits, and only the payload is written out.
 */
namespace VALMEBEX.BelneLio.Rtp
{
	internal class RawHeaderExtension : IRtpHeaderExtension
	{
		public byte[] Payload { get; private set; }

		public byte[] Id { get; private set; }

		public HeaderExtensionForm Form { get; private set; }

		public int AppBits { get; private set; }

		public int Length
		{
			get
			{
				// Counts 32-bit words with integer division, so 8 bytes gives 2 and 10 bytes also
				// gives 2.
				return Payload.Length / 4;
			}
		}

		public RawHeaderExtension(byte[] id, byte[] payload)
		{
			Id = id;
			Payload = payload;

			if (id[0] == 16)
			{
				Form = HeaderExtensionForm.TwoByte;
				AppBits = id[1];
			}
			else
			{
				Form = HeaderExtensionForm.OneByte;
				AppBits = 0;
			}
		}

		public void FillBuffer(DataBuffer buffer, int offset)
		{
			buffer.WriteBytes(Payload, offset);
		}
	}
}
