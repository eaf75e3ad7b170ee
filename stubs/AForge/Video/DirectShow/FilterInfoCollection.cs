// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System;
using System.Collections;
using System.Collections.Generic;

namespace AForge.Video.DirectShow
{
	/// <summary>
	/// The devices of a category. Only <see cref="FilterCategory.VideoInputDevice"/> has any:
	/// the stand-in camera(s) of <see cref="StandInCamera"/>.
	/// </summary>
	public class FilterInfoCollection : IEnumerable<FilterInfo>
	{
		private List<FilterInfo> _Devices = new List<FilterInfo>();

		/// <summary>
		/// Gets the number of devices.
		/// </summary>
		public int Count
		{
			get { return _Devices.Count; }
		}

		/// <summary>
		/// Gets the device at <paramref name="index"/>.
		/// </summary>
		public FilterInfo this[int index]
		{
			get { return _Devices[index]; }
		}

		/// <summary>
		/// Lists the devices of a category.
		/// </summary>
		/// <param name="category">The category, e.g. <see cref="FilterCategory.VideoInputDevice"/>.</param>
		public FilterInfoCollection(Guid category)
		{
			if (category == FilterCategory.VideoInputDevice)
			{
				foreach (var camera in StandInCamera.All)
				{
					_Devices.Add(new FilterInfo(camera.Name, camera.MonikerString));
				}
			}
		}

		public IEnumerator<FilterInfo> GetEnumerator()
		{
			return _Devices.GetEnumerator();
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}
	}
}
