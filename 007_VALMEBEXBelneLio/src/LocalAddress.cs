/*
 * One local interface address with its mask, adapter speed and network type. Both addresses are
 * sanitized on construction. IsLocalAddress tests another address through
 * TransportAddress.CheckMask against this address and mask.
 */
namespace VALMEBEX.BelneLio
{
	internal class LocalAddress
	{
		public string IPAddress
		{
			get;
			set;
		}

		public string Mask
		{
			get;
			set;
		}

		public long AdapterSpeed
		{
			get;
			set;
		}

		public NetworkType NetworkType
		{
			get;
			set;
		}

		public LocalAddress(string ipAddress, string mask, long adapterSpeed, NetworkType networkType)
		{
			IPAddress = TransportAddress.SanitizeIPAddress(ipAddress);
			Mask = TransportAddress.SanitizeIPAddress(mask);
			AdapterSpeed = adapterSpeed;
			NetworkType = networkType;
		}

		public override string ToString()
		{
			return IPAddress;
		}

		public bool IsLocalAddress(string address)
		{
			return TransportAddress.CheckMask(IPAddress, address, Mask);
		}
	}
}
