/*
 * Records whether this endpoint supports dynamic address reconfiguration, fixed at construction,
 * and a separately settable flag for whether the association actually uses it.
 */
namespace VALMEBEX.BelneLio.Sctp
{
    class DynamicAddressReconfigurationSupportParameters
    {
        public bool DynamicAddressReconfigurationSupportedByThisEndpoint { get; internal set; }

        public bool DynamicAddressReconfigurationUsedInThisAssociation { get; set; }

        public DynamicAddressReconfigurationSupportParameters(bool dynamicAddressReconfigurationSupportedByThisEndpoint)
        {
            DynamicAddressReconfigurationSupportedByThisEndpoint = dynamicAddressReconfigurationSupportedByThisEndpoint;
        }
    }
}
