using System.Reflection;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Facts about this build of the SDK.
	/// </summary>
	public static class Build
	{
		/// <summary>
		/// Read once on first use of the type, so every caller sees the same string.
		/// </summary>
		private static readonly string _Version = typeof(Build).Assembly.GetName().Version.ToString();

		/// <summary>
		/// Gets the SDK version (the assembly version), sent to peers and the gateway as the API version.
		/// </summary>
		public static string Version
		{
			get { return _Version; }
		}
	}
}
