/*
 * Holds one serialization-ready step: state name, ISO timestamp, and step and cumulative times.
 */
namespace VALMEBEX.BelneLio
{
    internal class ClientStateTransition
    {
        public string State { get; set; }
        public string Timestamp { get; set; }
        public long IncrementalTime { get; set; }
        public long TotalElapsedTime { get; set; }
    }
}
