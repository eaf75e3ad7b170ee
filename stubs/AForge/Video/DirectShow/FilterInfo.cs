// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
namespace AForge.Video.DirectShow
{
	/// <summary>
	/// Describes a capture device.
	/// </summary>
	public class FilterInfo
	{
		private string _Name;
		private string _MonikerString;

		/// <summary>
		/// Gets the device's display name.
		/// </summary>
		public string Name
		{
			get { return _Name; }
		}

		/// <summary>
		/// Gets the string that identifies the device (to pass to <see cref="VideoCaptureDevice"/>).
		/// </summary>
		public string MonikerString
		{
			get { return _MonikerString; }
		}

		/// <summary>
		/// Takes the name as given, unlike AForge.NET, whose public constructor reads it from the
		/// moniker.
		/// </summary>
		internal FilterInfo(string name, string monikerString)
		{
			_Name = name;
			_MonikerString = monikerString;
		}
	}
}
