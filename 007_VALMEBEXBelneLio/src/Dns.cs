using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Resolves host names to IP addresses without blocking the caller.
	/// </summary>
	public static class Dns
	{
		private static ILog _Log = Log.GetLogger(typeof(Dns));

		/// <summary>
		/// Resolves a host name to its IPv4 and IPv6 addresses. An IP address literal resolves to itself.
		/// </summary>
		/// <param name="name">The host name.</param>
		/// <returns>A future resolved with the addresses (as strings), or rejected if the name cannot be resolved.</returns>
		public static Future<string[]> Resolve(string name)
		{
			var promise = new Promise<string[]>();
			// A null or empty name is rejected before any lookup.
			if (string.IsNullOrEmpty(name))
			{
				promise.Reject(new Exception("Cannot resolve an empty host name."));
				return promise;
			}

			IPAddress literal;
			// An address literal skips the lookup and comes back in IPAddress.ToString form.
			if (IPAddress.TryParse(name, out literal))
			{
				promise.Resolve(new[] { literal.ToString() });
				return promise;
			}

			try
			{
				// The callback runs later on another thread. Lookup failures surface from
				// EndGetHostAddresses there and reject the promise.
				System.Net.Dns.BeginGetHostAddresses(name, result =>
				{
					try
					{
						var addresses = new List<string>();
						foreach (var address in System.Net.Dns.EndGetHostAddresses(result))
						{
							// Only IPv4 and IPv6 addresses are kept, so the result may be an empty
							// array.
							if (address.AddressFamily == AddressFamily.InterNetwork || address.AddressFamily == AddressFamily.InterNetworkV6)
							{
								addresses.Add(address.ToString());
							}
						}
						promise.Resolve(addresses.ToArray());
					}
					catch (Exception ex)
					{
						_Log.Debug(string.Format("Could not resolve host name '{0}'.", name), ex);
						promise.Reject(ex);
					}
				}, null);
			}
			catch (Exception ex)
			{
				// Covers a failure thrown while starting the lookup.
				promise.Reject(ex);
			}
			return promise;
		}
	}
}
