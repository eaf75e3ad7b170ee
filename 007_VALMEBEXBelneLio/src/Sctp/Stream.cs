/*
 * Pairs a stream identifier with the next stream sequence number to use, starting at 0.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    internal class Stream
    {
        public Stream(int id)
        {
            NextSsn = 0;
            Id = id;
        }

        public int NextSsn { get; set; }
        public int Id { get; private set; }
    }
}
