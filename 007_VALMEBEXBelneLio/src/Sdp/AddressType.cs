/*
 * Maps an IP address string to the SDP address-type token "IP4" or "IP6", and throws for any other
 * kind of address.
 */
using System;

namespace VALMEBEX.BelneLio.Sdp
{
    public static class AddressType
    {
        public static string IP4
        {
            get { return "IP4"; }
        }

        public static string IP6
        {
            get { return "IP6"; }
        }

        public static string GetAddressTypeForAddress(string ipAddress)
        {
            var addressType = LocalNetwork.GetAddressType(ipAddress);
            switch (addressType)
            {
                // The qualified name selects the library's address enum, which this class's name
                // would otherwise hide.
                case BelneLio.AddressType.IPv4:
                    return IP4;

                case BelneLio.AddressType.IPv6:
                    return IP6;

                default:
                    throw new Exception("Only IPv4 and IPv6 addresses are supported by SDP.");
            }
        }
    }
}
