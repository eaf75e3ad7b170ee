using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Implements a collection of remote media.
	/// </summary>
	[Obsolete("Use RemoteMediaCollection instead.")]
	public class MediaCollection : RemoteMediaCollection
	{
	}
}
