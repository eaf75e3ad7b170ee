/*
 * Stores proxy credentials by proxy address, with DefaultCredentials as the fallback. Setters
 * given a null address change the default instead of the map. Lookups fall back to the default
 * when no entry exists or the entry is null. ToJson and FromJson round-trip the default and the
 * whole map through JsonSerializer.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	public class ProxyCredentialsCache
	{
		/// <summary>
		/// Keyed off proxy IP
		/// </summary>
		public ManagedConcurrentDictionary<string, ProxyCredentials> Cache { get; private set; }

		public ProxyCredentials DefaultCredentials { get; set; }

		public ProxyCredentialsCache()
		{
			Cache = new ManagedConcurrentDictionary<string, ProxyCredentials>();
		}

		/// <summary>
		/// If no entry is found, proxyCredentials stays null, so the ?? returns DefaultCredentials.
		/// The result is null only when both are null.
		/// </summary>
		public ProxyCredentials GetCredentials(string proxyIPAddress)
		{
			ProxyCredentials proxyCredentials = null;
			Cache.TryGetValue(proxyIPAddress, out proxyCredentials);
			return proxyCredentials ?? DefaultCredentials;
		}

		public void SetCredentials(string proxyIPAddress, ProxyCredentials proxyCredentials)
		{
			if (proxyIPAddress == null)
			{
				DefaultCredentials = proxyCredentials;
			}
			else
			{
				SetCredentials(new string[] { proxyIPAddress }, proxyCredentials);
			}
		}

		/// <summary>
		/// Every address gets the same ProxyCredentials instance, and existing entries are
		/// replaced. An empty array changes nothing.
		/// </summary>
		public void SetCredentials(string[] proxyIPAddresses, ProxyCredentials proxyCredentials)
		{
			if (proxyIPAddresses == null)
			{
				DefaultCredentials = proxyCredentials;
			}
			else
			{
				foreach (var proxyIPAddress in proxyIPAddresses)
				{
					Cache.AddOrUpdate(proxyIPAddress, proxyCredentials);
				}
			}
		}

		/// <summary>
		/// Turns this instance into JSON.
		/// </summary>
		/// <returns>Returns the JSON.</returns>
		public string ToJson()
		{
			return ProxyCredentialsCache.ToJson(this);
		}

		/// <summary>
		/// Turns an instance into JSON.
		/// </summary>
		/// <param name="instance">The instance.</param>
		/// <returns>Returns the JSON.</returns>
		public static string ToJson(ProxyCredentialsCache instance)
		{
			return JsonSerializer.SerializeObject<ProxyCredentialsCache>(instance, (obj, jsonObj) =>
			{
				// A null default is left out of the JSON, while the "cache" key is always written.
				if (obj.DefaultCredentials != null)
				{
					jsonObj["defaultCredentials"] = ProxyCredentials.ToJson(obj.DefaultCredentials);
				}
				jsonObj["cache"] = SerializeCache(obj.Cache);
			});
		}

		/// <summary>
		/// Turns JSON into an instance.
		/// </summary>
		/// <param name="instanceJson">The instance JSON.</param>
		/// <returns>Returns the instance.</returns>
		public static ProxyCredentialsCache FromJson(string instanceJson)
		{
			return JsonSerializer.DeserializeObject<ProxyCredentialsCache>(instanceJson, () =>
			{
				return new ProxyCredentialsCache();
			}, (obj, key, valueJson) =>
			{
				// Keys other than these two are ignored. "cache" replaces the whole map rather
				// than merging into it.
				switch (key)
				{
					case "defaultCredentials":
						obj.DefaultCredentials = ProxyCredentials.FromJson(valueJson);
						break;
					case "cache":
						obj.Cache = DeserializeCache(valueJson);
						break;
				}
			});
		}

		private static string SerializeCache(ManagedConcurrentDictionary<string, ProxyCredentials> cache)
		{
			var dict = new Dictionary<string, ProxyCredentials>();
			// Copies a snapshot into a plain Dictionary. A key removed after Keys is read fails
			// TryGetValue and is skipped.
			foreach (var key in cache.Keys)
			{
				ProxyCredentials proxyCredentials = null;
				if (cache.TryGetValue(key, out proxyCredentials))
				{
					dict[key] = proxyCredentials;
				}
			}

			return JsonSerializer.SerializeDictionary<ProxyCredentials>(dict, ProxyCredentials.ToJson);
		}

		private static ManagedConcurrentDictionary<string, ProxyCredentials> DeserializeCache(string cacheJson)
		{
			var concurrentDictionary = new ManagedConcurrentDictionary<string, ProxyCredentials>();
			var dict = JsonSerializer.DeserializeDictionary<ProxyCredentials>(cacheJson, () =>
			{
				return new Dictionary<string, ProxyCredentials>();
			}, (valueJson) =>
			{
				return ProxyCredentials.FromJson(valueJson);
			});

			// The keys come from a Dictionary, so they are unique, and TryAdd into the new empty
			// map adds each one.
			foreach (var key in dict.Keys)
			{
				concurrentDictionary.TryAdd(key, dict[key]);
			}

			return concurrentDictionary;
		}
	}
}
