/*
 * Abstract base for entries that expose a settable synchronization source as a long.
 */
namespace VALMEBEX.BelneLio {
    using System.Numerics;

    public abstract class ControlFrameEntry
    {
        public abstract long SynchronizationSource { get; set; }
    }
}
