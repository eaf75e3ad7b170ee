/*
 * File contract: check existence, open for reading or writing, then read, write or move via
 * Position, flush, and close.
 */
namespace VALMEBEX.BelneLio {

	public interface IFileStream {

		string Path { get; }

		long Length { get; }

		long Position { get; set; }

		bool Exists();

		void Open(FileStreamAccess access);

		void Close();

		bool Flush();

		bool Write(byte[] data, int index, int length);

		/// <summary>
		/// WriteTo names an int target location, separate from the long Position used by Write and
		/// Read.
		/// </summary>
		bool WriteTo(int location, byte[] data, int index, int length);

		int Read(byte[] data, int index, int length);
	}
}
