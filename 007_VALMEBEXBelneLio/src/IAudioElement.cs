namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// An element of an audio track (source, pipe, sink or branch).
    /// </summary>
    public interface IAudioElement : IMediaElement
    {
    }
}
