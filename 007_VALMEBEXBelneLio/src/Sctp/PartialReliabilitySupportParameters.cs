/*
 * Tracks partial-reliability support on this endpoint and whether the association uses it; the
 * peer's signal that it lacks support overrides the in-use flag.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    class PartialReliabilitySupportParameters
    {
        internal bool RemoteIndicatedLackOfPRSupport { get { return _RemoteIndicatedLackOfPRSupport; } set { _RemoteIndicatedLackOfPRSupport = value; } }

        public bool PartialReliabilitySupportedByThisEndpoint { get; internal set; }

        bool _RemoteIndicatedLackOfPRSupport = false;
        bool _PartialReliabilityUsedInThisAssociation = false;

        public bool PartialReliabilityUsedInThisAssociation { 
            // Reads false whenever the peer lacks support, even if the flag was set true before
            // that was learned.
            get { return _PartialReliabilityUsedInThisAssociation && !_RemoteIndicatedLackOfPRSupport; }
            // While the peer lacks support, any assignment stores false.
            set { if(!_RemoteIndicatedLackOfPRSupport) { _PartialReliabilityUsedInThisAssociation = value; } else { _PartialReliabilityUsedInThisAssociation = false; } } }

        public PartialReliabilitySupportParameters(bool partialReliabilitySupportedByThisEndpoint)
        {
           PartialReliabilitySupportedByThisEndpoint = partialReliabilitySupportedByThisEndpoint;
        }
    }
}
