using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Describes the machine and runtime the SDK runs on.
	/// </summary>
	public class Platform : IPlatform
	{
		/// <summary>
		/// One instance per process, created at type initialisation.
		/// </summary>
		private static readonly Platform _Instance = new Platform();

		/// <summary>
		/// Gets the platform of this process.
		/// </summary>
		public static IPlatform Instance
		{
			get { return _Instance; }
		}

		private Platform()
		{
			// The default library. It can be replaced through the setter.
			CryptoLibrary = CryptoLibrary.BouncyCastle;
		}

		/// <summary>
		/// Gets or sets whether this is a mobile device (lighter processing defaults).
		/// </summary>
		public bool IsMobile { get; set; }

		/// <summary>
		/// Gets or sets whether only FIPS-validated algorithms may be used.
		/// </summary>
		public bool UseFipsAlgorithms { get; set; }

		/// <summary>
		/// Gets or sets the library used for DTLS and certificates.
		/// </summary>
		public CryptoLibrary CryptoLibrary { get; set; }

		public bool IsLittleEndian
		{
			get { return BitConverter.IsLittleEndian; }
		}

		public OperatingSystem OperatingSystem
		{
			get
			{
				// Checked in this order, and the first match wins. Other systems give Unknown, and
				// Type then gives Unknown as well.
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
				{
					return OperatingSystem.Windows;
				}
				if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
				{
					return OperatingSystem.MacOS;
				}
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
				{
					return OperatingSystem.Linux;
				}
				return OperatingSystem.Unknown;
			}
		}

		public string OperatingSystemVersion
		{
			get { return Environment.OSVersion.Version.ToString(); }
		}

		public SourceLanguage SourceLanguage
		{
			get { return SourceLanguage.CSharp; }
		}

		public PlatformType Type
		{
			get
			{
				switch (OperatingSystem)
				{
					case OperatingSystem.Windows:
						return PlatformType.Windows;
					case OperatingSystem.MacOS:
						return PlatformType.MacOS;
					case OperatingSystem.Linux:
						return PlatformType.Linux;
					default:
						return PlatformType.Unknown;
				}
			}
		}

		/// <summary>
		/// Gets the version of the .NET runtime.
		/// </summary>
		public string PlatformTypeVersion
		{
			// The runtime version, not the operating system's.
			get { return Environment.Version.ToString(); }
		}

		public Architecture Architecture
		{
			get
			{
				// Reports the process architecture, so a 32-bit process on a 64-bit system gives
				// X86.
				switch (RuntimeInformation.ProcessArchitecture)
				{
					case System.Runtime.InteropServices.Architecture.X86:
						return Architecture.X86;
					case System.Runtime.InteropServices.Architecture.X64:
						return Architecture.X64;
					case System.Runtime.InteropServices.Architecture.Arm:
						return Architecture.Arm;
					case System.Runtime.InteropServices.Architecture.Arm64:
						return Architecture.Arm64;
					default:
						return Architecture.Unknown;
				}
			}
		}

		public int CoreCount
		{
			get { return Environment.ProcessorCount; }
		}

		/// <summary>
		/// Gets the physical memory in bytes, or 0 if it can't be read.
		/// </summary>
		public long PhysicalMemory
		{
			get
			{
				try
				{
					// Windows uses GlobalMemoryStatusEx. Elsewhere /proc/meminfo is read, and
					// where it is absent the result is 0.
					if (OperatingSystem == OperatingSystem.Windows)
					{
						var status = new MemoryStatusEx();
						// Length must hold the structure size before the call, or
						// GlobalMemoryStatusEx fails.
						status.Length = (uint)Marshal.SizeOf(typeof(MemoryStatusEx));
						return GlobalMemoryStatusEx(ref status) ? (long)status.TotalPhysical : 0;
					}
					if (File.Exists("/proc/meminfo"))
					{
						foreach (var line in File.ReadAllLines("/proc/meminfo"))
						{
							// MemTotal:       16318480 kB
							if (line.StartsWith("MemTotal:"))
							{
								// Skips the 9 characters of "MemTotal:". The value is in kB, so
								// 16318480 kB gives 16,710,123,520 bytes.
								var parts = line.Substring(9).Trim().Split(' ');
								return ParseAssistant.ParseLongValue(parts[0]) * 1024;
							}
						}
					}
				}
				catch (Exception)
				{
				}
				// Reached on any failure or when no MemTotal line is found, so callers get 0
				// rather than an exception.
				return 0;
			}
		}

		public string MachineName
		{
			get { return Environment.MachineName; }
		}

		public string DirectorySeparator
		{
			get { return Path.DirectorySeparatorChar.ToString(); }
		}

		public int ProcessId
		{
			get
			{
				// Process holds a handle, so it is disposed right after the id is read.
				using (var process = Process.GetCurrentProcess())
				{
					return process.Id;
				}
			}
		}

		/// <summary>
		/// Describes the platform; the short form is "Type Version", the verbose form adds the OS, architecture and cores.
		/// </summary>
		public string ToString(bool isVerbose)
		{
			var description = Type.ToString() + " " + PlatformTypeVersion;
			if (isVerbose)
			{
				description = string.Format("{0} ({1} {2}, {3}, {4} cores, {5})", description, OperatingSystem, OperatingSystemVersion, Architecture, CoreCount, SourceLanguage);
			}
			return description;
		}

		public override string ToString()
		{
			return ToString(true);
		}

		/// <summary>
		/// Field order and types must match the native MEMORYSTATUSEX layout. Do not reorder or add
		/// fields.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		private struct MemoryStatusEx
		{
			public uint Length;
			public uint MemoryLoad;
			public ulong TotalPhysical;
			public ulong AvailablePhysical;
			public ulong TotalPageFile;
			public ulong AvailablePageFile;
			public ulong TotalVirtual;
			public ulong AvailableVirtual;
			public ulong AvailableExtendedVirtual;
		}

		[DllImport("kernel32.dll", SetLastError = true)]
		private static extern bool GlobalMemoryStatusEx(ref MemoryStatusEx buffer);
	}
}
