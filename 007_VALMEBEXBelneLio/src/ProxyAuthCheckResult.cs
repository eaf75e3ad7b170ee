/*
 * Holds whether a proxy needs authentication, along with the proxy's addresses.
 */
namespace VALMEBEX.BelneLio
{
	public class ProxyAuthCheckResult
	{
		public bool NeedsAuthentication { get; set; }
		public string ProxyIPAddress
		{
			get
			{
				// Gives the first address, or null when the array is empty.
				if (ProxyIPAddresses.Length > 0)
				{
					return ProxyIPAddresses[0];
				}
				return null;
			}
		}
		public string[] ProxyIPAddresses { get; set; }

		public ProxyAuthCheckResult(bool needsAuthentication, string[] proxyIPAddresses)
		{
			NeedsAuthentication = needsAuthentication;
			ProxyIPAddresses = proxyIPAddresses;
		}
	}
}
