/*
 * Access modes passed to IFileStream.Open; values start at one, so the default zero matches
 * neither.
 */
namespace VALMEBEX.BelneLio {

	public enum FileStreamAccess {
		Read = 1,
		Write = 2
	}

}
