// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System;

namespace AForge.Video.DirectShow
{
	/// <summary>
	/// Device categories for <see cref="FilterInfoCollection"/>.
	/// </summary>
	public static class FilterCategory
	{
		/// <summary>
		/// Video input devices (cameras): the DirectShow video input device category.
		/// </summary>
		public static readonly Guid VideoInputDevice = new Guid("860BB310-5D01-11d0-BD3B-00A0C911CE86");
	}
}
