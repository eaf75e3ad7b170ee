/*
 * Adds the SCTP port and maximum message size that a data stream section advertises.
 */
namespace VALMEBEX.BelneLio
{
    internal class DataStreamMediaDescriptionRequirements : MediaDescriptionRequirements
    {
        public int SctpPort { get; set; }
        public long MaxMessageSize { get; set; }
    }
}
