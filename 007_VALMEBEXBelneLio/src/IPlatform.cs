/*
 * Describes the running platform: operating system, language, architecture, cores, memory, machine
 * and process, plus FIPS and crypto library settings.
 */
namespace VALMEBEX.BelneLio {

	public interface IPlatform {

		/// <summary>
		/// IsMobile, UseFipsAlgorithms and CryptoLibrary are settable; every other descriptor here
		/// is read-only.
		/// </summary>
		bool IsMobile { get; set; }

		bool IsLittleEndian { get; }

		OperatingSystem OperatingSystem { get; }

		string OperatingSystemVersion { get; }

		SourceLanguage SourceLanguage { get; }

		PlatformType Type { get; }

		string PlatformTypeVersion { get; }

		/// <summary>
		/// This ToString overload takes a flag selecting verbose or short output.
		/// </summary>
		string ToString(bool isVerbose);

		Architecture Architecture { get; }

		int CoreCount { get; }

		long PhysicalMemory { get; }

		string MachineName { get; }

		string DirectorySeparator { get; }

		int ProcessId { get; }

		bool UseFipsAlgorithms { get; set; }

		CryptoLibrary CryptoLibrary { get; set; }
	}
}
