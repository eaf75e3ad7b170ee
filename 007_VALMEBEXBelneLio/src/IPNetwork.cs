using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// An IP network in CIDR notation (e.g. "10.0.0.0/8", "fc00::/7").
	/// </summary>
	public class IPNetwork
	{
		private readonly byte[] _AddressBytes;

		/// <summary>
		/// Gets the network address.
		/// </summary>
		public string IPAddress { get; private set; }

		/// <summary>
		/// Gets the prefix length in bits.
		/// </summary>
		public int PrefixLength { get; private set; }

		private IPNetwork(System.Net.IPAddress address, int prefixLength)
		{
			_AddressBytes = address.GetAddressBytes();
			IPAddress = address.ToString();
			PrefixLength = prefixLength;
		}

		/// <summary>
		/// Parses a network in CIDR notation. An address without a prefix length is a single host.
		/// </summary>
		public static IPNetwork Parse(string cidr)
		{
			if (cidr == null)
			{
				throw new ArgumentNullException("cidr");
			}
			var parts = cidr.Trim().Split('/');
			// More than one '/' is rejected. With no '/', the single part is taken as a host
			// address.
			if (parts.Length > 2)
			{
				throw new FormatException(string.Format("Invalid CIDR '{0}'.", cidr));
			}
			System.Net.IPAddress address;
			if (!System.Net.IPAddress.TryParse(parts[0], out address))
			{
				throw new FormatException(string.Format("Invalid IP address in CIDR '{0}'.", cidr));
			}
			var maxLength = address.GetAddressBytes().Length * 8;
			// Without a prefix, the full address length is used: 32 for IPv4, 128 for IPv6.
			var prefixLength = maxLength;
			if (parts.Length == 2 && (!int.TryParse(parts[1], out prefixLength) || prefixLength < 0 || prefixLength > maxLength))
			{
				throw new FormatException(string.Format("Invalid prefix length in CIDR '{0}'.", cidr));
			}
			return new IPNetwork(address, prefixLength);
		}

		/// <summary>
		/// Checks whether an IP address belongs to this network.
		/// </summary>
		public bool Matches(string ipAddress)
		{
			System.Net.IPAddress address;
			if (ipAddress == null || !System.Net.IPAddress.TryParse(ipAddress, out address))
			{
				return false;
			}
			if (address.IsIPv4MappedToIPv6 && _AddressBytes.Length == 4)
			{
				address = address.MapToIPv4();
			}
			var bytes = address.GetAddressBytes();
			// Addresses of the other family never match.
			if (bytes.Length != _AddressBytes.Length)
			{
				return false;
			}
			var remaining = PrefixLength;
			for (var i = 0; i < bytes.Length && remaining > 0; i++)
			{
				var bits = Math.Min(8, remaining);
				// The top 'bits' bits of the byte are compared, e.g. 3 bits gives mask 0xE0. A
				// prefix of 0 skips the loop and matches every address of the same family.
				var mask = (byte)(0xFF << (8 - bits));
				if ((bytes[i] & mask) != (_AddressBytes[i] & mask))
				{
					return false;
				}
				remaining -= bits;
			}
			return true;
		}

		public override string ToString()
		{
			return string.Format("{0}/{1}", IPAddress, PrefixLength.ToString());
		}
	}
}
