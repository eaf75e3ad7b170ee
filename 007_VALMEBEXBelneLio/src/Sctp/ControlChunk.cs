/*
 * Base for control chunks, adding only a settable flag for bundling with data and SACK chunks.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    internal abstract class ControlChunk : Chunk
    {
        public bool CanBundleWithDataAndSackChunks { get; set; }
    }
}
