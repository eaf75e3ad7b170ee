// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
namespace AForge.Video
{
	/// <summary>
	/// Handles a frame raised by a video source.
	/// </summary>
	/// <param name="sender">The video source.</param>
	/// <param name="e">The frame.</param>
	public delegate void NewFrameEventHandler(object sender, NewFrameEventArgs e);
}
