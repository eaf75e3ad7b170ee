/*
 * Keeps a process-wide store of proxy credentials keyed by IP address, and checks whether a URL
 * currently answers with HTTP 407 Proxy Authentication Required. The get and set calls forward to
 * one static ProxyCredentialsCache; import swaps in a cache parsed from JSON, and export
 * serializes the current one. AuthCheck's result carries the addresses the URL's host resolves to,
 * in a form a caller can pass to SetCredentials.
 */
using System;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents a proxy object.
    /// </summary>
    public class Proxy
    {
        /// <summary>
        /// Shared by all callers; not readonly because ImportCredentials replaces it as a whole.
        /// </summary>
        private static ProxyCredentialsCache _ProxyCredentialsCache = new ProxyCredentialsCache();

        /// <summary>
        /// Gets the credentials for a particular IP address.
        /// </summary>
        /// <param name="proxyIPAddress">Proxy IP address.</param>
        /// <returns></returns>
        public static ProxyCredentials GetCredentials(string proxyIPAddress)
        {
            return _ProxyCredentialsCache.GetCredentials(proxyIPAddress);
        }

        /// <summary>
        /// Sets the credentials
        /// </summary>
        /// <param name="proxyIPAddress">Proxy IP address.</param>
        /// <param name="proxyCredentials">Proxy credentials.</param>
        public static void SetCredentials(string proxyIPAddress, ProxyCredentials proxyCredentials)
        {
            _ProxyCredentialsCache.SetCredentials(proxyIPAddress, proxyCredentials);
        }

        /// <summary>
        /// Sets the credentials
        /// </summary>
        /// <param name="proxyIPAddresses">Proxy IP addresses.</param>
        /// <param name="proxyCredentials">Proxy credentials.</param>
        public static void SetCredentials(string[] proxyIPAddresses, ProxyCredentials proxyCredentials)
        {
            _ProxyCredentialsCache.SetCredentials(proxyIPAddresses, proxyCredentials);
        }

        /// <summary>
        /// Imports proxy credentials.
        /// </summary>
        /// <param name="credentialsJson">Proxy credentials JSON.</param>
        public static void ImportCredentials(string credentialsJson)
        {
            // A null parse result keeps the current cache; otherwise the new cache replaces it
            // entirely, so entries set earlier that are absent from the JSON are gone.
            _ProxyCredentialsCache = ProxyCredentialsCache.FromJson(credentialsJson) ?? _ProxyCredentialsCache;
        }

        /// <summary>
        /// Exports proxy credentials.
        /// </summary>
        /// <returns></returns>
        public static string ExportCredentials()
        {
            return _ProxyCredentialsCache.ToJson();
        }

        /// <summary>
        /// Checks the authorization.
        /// </summary>
        /// <param name="url">URL.</param>
        /// <returns></returns>
        public static Future<ProxyAuthCheckResult> AuthCheck(string url)
        {
            return AuthCheck(new Promise<ProxyAuthCheckResult>(), url);
        }

        private static Future<ProxyAuthCheckResult> AuthCheck(Promise<ProxyAuthCheckResult> promise, string url)
        {
            // The callback settles the promise on one of three branches: transport error, status
            // 407, or any other status.
            HttpTransferFactory.GetHttpTransfer().SendAsync(new HttpRequestArgs() { Method = HttpMethod.Get, Url = url }, delegate (HttpResponseArgs response)
            {
                if (response.Exception != null)
                {
                    // Only a transport-level exception rejects; every HTTP status, error codes
                    // included, resolves.
                    promise.Reject(response.Exception);
                }
                else if (response.StatusCode == 407)
                {
                    Uri url1 = null;
                    // A URL that Uri cannot parse is swallowed here, so the result still reports
                    // that authentication is required, just without addresses.
                    try
                    {
                        url1 = new Uri(url);
                    }
                    catch
                    {
                    }
                    if (url1 == null)
                    {
                        promise.Resolve(new ProxyAuthCheckResult(true, null));
                    }
                    else
                    {
                        // A DNS failure also resolves rather than rejects, with null addresses, so
                        // the 407 finding is not lost.
                        Dns.Resolve(url1.DnsSafeHost).Then(delegate (string[] proxyIPAddresses)
                        {
                            promise.Resolve(new ProxyAuthCheckResult(true, proxyIPAddresses));
                        }, delegate (Exception ex)
                        {
                            promise.Resolve(new ProxyAuthCheckResult(true, null));
                        });
                    }
                }
                else
                {
                    // Any status other than 407, such as 200 or 500, reports that no proxy
                    // authentication is needed.
                    promise.Resolve(new ProxyAuthCheckResult(false, null));
                }
            });
            // Returned once SendAsync returns; it settles when the response callback runs.
            return promise;
        }
    }
}
