/*
 * Header extension that reports its id bytes and length and writes itself into a DataBuffer at an
 * offset.
 */
namespace VALMEBEX.BelneLio {

	public interface IRtpHeaderExtension {

		byte[] Id { get; }

		int Length { get; }

		void FillBuffer(DataBuffer buffer, int offset);

	}
}
