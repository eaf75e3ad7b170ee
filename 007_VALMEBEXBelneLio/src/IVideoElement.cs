namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An element of a video track (source, pipe, sink or branch).
    /// </summary>
    public interface IVideoElement : IMediaElement
    {
    }
}
