/*
 * Options for creating a datagram socket: a fixed IPv6 flag and a settable stream index.
 */
namespace VALMEBEX.BelneLio
{
	public class DatagramSocketCreateArgs
	{
		public bool IPv6
		{
			get;
			private set;
		}

		public int StreamIndex
		{
			get;
			set;
		}

		public DatagramSocketCreateArgs(bool ipv6)
		{
			IPv6 = ipv6;
		}
	}
}
