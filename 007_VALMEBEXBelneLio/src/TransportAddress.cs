using System;
using System.Net;
using System.Net.Sockets;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// An IP address and port, with helpers to classify IP addresses.
	/// </summary>
	public class TransportAddress
	{
		public string IPAddress { get; private set; }

		public int Port { get; private set; }

		/// <summary>
		/// Gets the family (IPv4 or IPv6) of the IP address.
		/// </summary>
		public AddressType AddressType
		{
			// Worked out again on each read from the stored address string; nothing is cached.
			get { return LocalNetwork.GetAddressType(IPAddress); }
		}

		public TransportAddress(string ipAddress, int port)
		{
			// Stored sanitized, so "[::1]" and "::1" give equal addresses and ToString adds
			// brackets only once.
			IPAddress = SanitizeIPAddress(ipAddress);
			Port = port;
		}

		public override bool Equals(object obj)
		{
			var other = obj as TransportAddress;
			if (other == null)
			{
				return false;
			}
			// Compares the text ignoring case, because IPv6 hex digits may be upper or lower case.
			// Different spellings of one address, such as "::1" and "0::1", still compare unequal.
			return Port == other.Port && string.Equals(IPAddress, other.IPAddress, StringComparison.OrdinalIgnoreCase);
		}

		public override int GetHashCode()
		{
			// Lower-casing keeps the hash consistent with the case-insensitive Equals. The port is
			// multiplied by 397 so it spreads into the higher bits before the XOR.
			return (IPAddress == null ? 0 : IPAddress.ToLowerInvariant().GetHashCode()) ^ (Port * 397);
		}

		public override string ToString()
		{
			// Only IPv6 text contains ':'. The brackets keep the port separable, e.g.
			// "[fe80::1]:5000".
			if (IPAddress != null && IPAddress.IndexOf(':') >= 0)
			{
				return string.Format("[{0}]:{1}", IPAddress, Port.ToString());
			}
			return string.Format("{0}:{1}", IPAddress, Port.ToString());
		}

		/// <summary>
		/// Trims an IP address and removes the brackets around an IPv6 address.
		/// </summary>
		public static string SanitizeIPAddress(string ipAddress)
		{
			if (ipAddress == null)
			{
				return null;
			}
			ipAddress = ipAddress.Trim();
			// Strips the brackets only when both are present; "[::1" is returned as it is.
			if (ipAddress.StartsWith("[", StringComparison.Ordinal) && ipAddress.EndsWith("]", StringComparison.Ordinal))
			{
				ipAddress = ipAddress.Substring(1, ipAddress.Length - 2);
			}
			return ipAddress;
		}

		/// <summary>
		/// Whether the address is a private one: RFC 1918 (10/8, 172.16/12, 192.168/16), RFC 6598 (100.64/10) or an IPv6 unique local address (fc00::/7).
		/// </summary>
		public static bool IsPrivate(string ipAddress)
		{
			var bytes = GetBytes(ipAddress);
			if (bytes == null)
			{
				return false;
			}
			if (bytes.Length == 4)
			{
				// 172.16/12 means a second byte of 16–31, and 31 & 0xF0 = 16. 100.64/10 means
				// 64–127, and 127 & 0xC0 = 64.
				return bytes[0] == 10
					|| (bytes[0] == 172 && (bytes[1] & 0xF0) == 16)
					|| (bytes[0] == 192 && bytes[1] == 168)
					|| (bytes[0] == 100 && (bytes[1] & 0xC0) == 64);
			}
			// This is IPv6. Masking with 0xFE makes both fc and fd match fc00::/7.
			return (bytes[0] & 0xFE) == 0xFC;
		}

		/// <summary>
		/// Whether the address is link-local: 169.254/16 or fe80::/10.
		/// </summary>
		public static bool IsLinkLocal(string ipAddress)
		{
			var bytes = GetBytes(ipAddress);
			if (bytes == null)
			{
				return false;
			}
			if (bytes.Length == 4)
			{
				return bytes[0] == 169 && bytes[1] == 254;
			}
			// fe80::/10 allows a second byte of 0x80–0xBF, so only its top two bits are checked.
			return bytes[0] == 0xFE && (bytes[1] & 0xC0) == 0x80;
		}

		/// <summary>
		/// Whether the address is a loopback address: 127/8 or ::1.
		/// </summary>
		public static bool IsLoopback(string ipAddress)
		{
			System.Net.IPAddress address;
			if (!TryParse(ipAddress, out address))
			{
				return false;
			}
			return System.Net.IPAddress.IsLoopback(address);
		}

		/// <summary>
		/// Whether the address is the unspecified address: 0.0.0.0 or ::.
		/// </summary>
		public static bool IsAny(string ipAddress)
		{
			var bytes = GetBytes(ipAddress);
			if (bytes == null)
			{
				return false;
			}
			foreach (var b in bytes)
			{
				if (b != 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Whether the address is in a reserved block that is not routed on the Internet:
		/// 0/8, 192.0.0/24, 192.0.2/24, 198.18/15, 198.51.100/24, 203.0.113/24, 224/4 and 240/4 for IPv4;
		/// the unspecified address, 2001:db8::/32 and ff00::/8 for IPv6.
		/// </summary>
		public static bool IsReserved(string ipAddress)
		{
			var bytes = GetBytes(ipAddress);
			if (bytes == null)
			{
				return false;
			}
			if (bytes.Length == 4)
			{
				// (b1 & 0xFE) == 18 covers both 198.18 and 198.19. ">= 224" covers multicast and
				// 240/4 together.
				return bytes[0] == 0
					|| (bytes[0] == 192 && bytes[1] == 0 && (bytes[2] == 0 || bytes[2] == 2))
					|| (bytes[0] == 198 && (bytes[1] & 0xFE) == 18)
					|| (bytes[0] == 198 && bytes[1] == 51 && bytes[2] == 100)
					|| (bytes[0] == 203 && bytes[1] == 0 && bytes[2] == 113)
					|| bytes[0] >= 224;
			}
			return IsAny(ipAddress)
				|| (bytes[0] == 0x20 && bytes[1] == 0x01 && bytes[2] == 0x0D && bytes[3] == 0xB8)
				|| bytes[0] == 0xFF;
		}

		/// <summary>
		/// Whether two addresses of the same family are in the same network under the mask.
		/// </summary>
		public static bool CheckMask(string ipAddress1, string ipAddress2, string mask)
		{
			var bytes1 = GetBytes(ipAddress1);
			var bytes2 = GetBytes(ipAddress2);
			var maskBytes = GetBytes(mask);
			// Returns false when the input is unparsable or the families differ, including the
			// mask. The mask must be written in the same family as the addresses.
			if (bytes1 == null || bytes2 == null || maskBytes == null || bytes1.Length != bytes2.Length || bytes1.Length != maskBytes.Length)
			{
				return false;
			}
			for (var i = 0; i < bytes1.Length; i++)
			{
				if ((bytes1[i] & maskBytes[i]) != (bytes2[i] & maskBytes[i]))
				{
					return false;
				}
			}
			return true;
		}

		private static bool TryParse(string ipAddress, out System.Net.IPAddress address)
		{
			address = null;
			ipAddress = SanitizeIPAddress(ipAddress);
			// Input that is empty after trimming counts as unparsable.
			if (string.IsNullOrEmpty(ipAddress) || !System.Net.IPAddress.TryParse(ipAddress, out address))
			{
				return false;
			}
			if (address.AddressFamily == AddressFamily.InterNetworkV6 && address.IsIPv4MappedToIPv6)
			{
				address = address.MapToIPv4();
			}
			return true;
		}

		private static byte[] GetBytes(string ipAddress)
		{
			System.Net.IPAddress address;
			if (!TryParse(ipAddress, out address))
			{
				return null;
			}
			return address.GetAddressBytes();
		}
	}
}
