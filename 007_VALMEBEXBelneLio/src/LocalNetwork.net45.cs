/*
 * Lists the machine's usable local IP addresses. GetLocalAddresses walks each network interface
 * and keeps unicast addresses of the requested families that are not loopback, reserved or
 * link-local. For each it records mask, speed and a network type. If that yields nothing, it falls
 * back to the addresses DNS reports for the host name. GetIPAddresses reduces the result to
 * strings and can drop private addresses. Three static flags remember which interface properties
 * the platform cannot supply.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace VALMEBEX.BelneLio
{
	public class LocalNetwork
	{
		static ILog _log = Log.GetLogger(typeof(LocalNetwork));

		static string IPv4Loopback = "127.0.0.1";
		static string IPv6Loopback = "::1";

		/// <summary>
		/// Shared by all calls. Once a PlatformNotSupportedException sets one false, nothing in
		/// this class sets it back, so the matching property is never read again.
		/// </summary>
		static bool NetworkInterfaceIsReceiveOnlySupported = true;
		static bool UnicastIPAddressInformationIPv4MaskSupported = true;
		static bool NetworkInterfaceSpeedSupported = true;

		public static string[] GetIPAddresses(AddressType[] addressTypes)
		{
			return GetIPAddresses(addressTypes, true);
		}

		public static string[] GetIPAddresses(AddressType[] addressTypes, bool allowPrivate)
		{
			try
			{
				var localAddresses = GetLocalAddresses(addressTypes);
				var ipAddresses = new List<string>();

				for (int i = 0; i < localAddresses.Length; i++)
				{
					var ipAddress = localAddresses[i].IPAddress;
					// With allowPrivate false, addresses that TransportAddress.IsPrivate flags are
					// left out.
					if (allowPrivate || !TransportAddress.IsPrivate(ipAddress))
					{
						ipAddresses.Add(ipAddress);
					}
				}

				return ipAddresses.ToArray();
			}
			catch (Exception)
			{
				return new string[0];
			}
		}

		[SuppressMessage("Microsoft.Usage", "CA2201:DoNotRaiseReservedExceptionTypes", Justification = "Matches WFC.")]
		internal static LocalAddress[] GetLocalAddresses(AddressType[] addressTypes)
		{
			var localAddresses = new List<LocalAddress>();

			var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
			foreach (var networkInterface in networkInterfaces)
			{
				// Stays false when the property cannot be read, so the interface is still
				// considered.
				bool isReceiveOnly = false;
				if (NetworkInterfaceIsReceiveOnlySupported)
				{
					try
					{
						isReceiveOnly = networkInterface.IsReceiveOnly;
					}
					catch (PlatformNotSupportedException)
					{
						_log.Info(".NET on this platform does not support NetworkInterface.IsReceiveOnly. Will not make any further attempts to query this property.");
						NetworkInterfaceIsReceiveOnlySupported = false;
					}
					catch
					{
					}
				}

				// Down and NotPresent interfaces are skipped; any other status, including Unknown,
				// is kept.
				if (!isReceiveOnly
					&& networkInterface.OperationalStatus != OperationalStatus.Down
					&& networkInterface.OperationalStatus != OperationalStatus.NotPresent
					&& networkInterface.NetworkInterfaceType != NetworkInterfaceType.Loopback)
				{
					var ipProps = networkInterface.GetIPProperties();
					if (ipProps != null)
					{
						foreach (var unicastAddress in ipProps.UnicastAddresses)
						{
							var ipAddress = unicastAddress.Address.ToString();
							// The raw string is compared with the loopback literals. The canonical
							// form drives the reserved and link-local checks and is what gets
							// stored.
							var canonicalIpAddress = TransportAddress.SanitizeIPAddress(ipAddress);

							// ConvertAddressFamily maps families other than IPv4 and IPv6 to the
							// zero AddressType, so such addresses pass only if addressTypes
							// contains that value.
							if (Array.IndexOf(addressTypes, ConvertAddressFamily(unicastAddress.Address.AddressFamily)) != -1
								&& ipAddress != IPv4Loopback
								&& ipAddress != IPv6Loopback
								&& !TransportAddress.IsReserved(canonicalIpAddress)
								&& !TransportAddress.IsLinkLocal(canonicalIpAddress))
							{
								// Stays null when the mask is absent or cannot be read.
								string ipv4Mask = null;
								if (UnicastIPAddressInformationIPv4MaskSupported)
								{
									try
									{
										ipv4Mask = unicastAddress.IPv4Mask == null ? null : unicastAddress.IPv4Mask.ToString();
									}
									catch (PlatformNotSupportedException)
									{
										_log.Info(".NET on this platform does not support UnicastIPAddressInformation.IPv4Mask. Will not make any further attempts to query this property.");
										UnicastIPAddressInformationIPv4MaskSupported = false;
									}
									catch
									{
									}
								}

								// Default used when Speed cannot be read; the DNS fallback uses
								// the same figure.
								long speed = 1000000;
								if (NetworkInterfaceSpeedSupported)
								{
									try
									{
										speed = networkInterface.Speed;
									}
									catch (PlatformNotSupportedException)
									{
										_log.Info(".NET on this platform does not support NetworkInterface.Speed. Will not make any further attempts to query this property.");
										NetworkInterfaceSpeedSupported = false;
									}
									catch
									{
									}
								}

								// Any interface type not listed below, such as Ethernet, is
								// reported as Wired.
								var networkType = NetworkType.Wired;
								switch (networkInterface.NetworkInterfaceType)
								{
									case NetworkInterfaceType.Unknown:
										networkType = NetworkType.Unknown;
										break;
									case NetworkInterfaceType.Wireless80211:
										networkType = NetworkType.Wireless;
										break;
									case NetworkInterfaceType.Tunnel:
										networkType = NetworkType.Vpn;
										break;
									case NetworkInterfaceType.Wman:
									case NetworkInterfaceType.Wwanpp:
									case NetworkInterfaceType.Wwanpp2:
										networkType = NetworkType.Cellular;
										break;
								}

								localAddresses.Add(new LocalAddress(canonicalIpAddress, ipv4Mask, speed, networkType));
							}
						}
					}
				}
			}
			// Runs only when the interface scan found nothing. Reserved addresses are not filtered
			// on this path, and loopback is compared on the canonical form.
			if (localAddresses.Count == 0)
			{
				// Fallback to just using the address list reported by the host entry

				var hostAddresses = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName()).AddressList;
				foreach (var ip in hostAddresses)
				{
					var ipAddress = ip.ToString();
					var canonicalIpAddress = TransportAddress.SanitizeIPAddress(ipAddress);

					if (Array.IndexOf(addressTypes, ConvertAddressFamily(ip.AddressFamily)) != -1
						&& canonicalIpAddress != IPv4Loopback
						&& canonicalIpAddress != IPv6Loopback
						&& !TransportAddress.IsLinkLocal(canonicalIpAddress))
					{
						// Host entries carry no mask and get the default speed and the Wired type.
						// LocalAddress sanitizes the raw string in its constructor.
						localAddresses.Add(new LocalAddress(ipAddress, null, 1000000, NetworkType.Wired));
					}
				}
			}
			return localAddresses.ToArray();
		}

		static AddressType ConvertAddressFamily(AddressFamily addressFamily)
		{
			switch (addressFamily)
			{
				case AddressFamily.InterNetwork:
					return AddressType.IPv4;
				case AddressFamily.InterNetworkV6:
					return AddressType.IPv6;
				default:
					// Any other family maps to the zero value of AddressType.
					return (AddressType)0;
			}
		}

		public static AddressType GetAddressType(string ipAddress)
		{
			try
			{
				IPAddress address = null;
				if (!IPAddress.TryParse(ipAddress, out address))
				{
					return (AddressType)0;
				}

				switch (address.AddressFamily)
				{
					case AddressFamily.InterNetwork:
						return AddressType.IPv4;
					case AddressFamily.InterNetworkV6:
						return AddressType.IPv6;
				}
			}
			catch (Exception)
			{
			}
			return (AddressType)0;
		}

		internal static byte[] GetAddressBytes(string ipAddress)
		{
			// Throws FormatException on text that IPAddress.Parse rejects. It returns 4 bytes for
			// IPv4 and 16 for IPv6.
			return IPAddress.Parse(ipAddress).GetAddressBytes();
		}

		internal static string GetAddress(byte[] addressBytes)
		{
			// The IPAddress constructor accepts 4 or 16 bytes and throws for other lengths.
			return new IPAddress(addressBytes).ToString();
		}
	}
}
