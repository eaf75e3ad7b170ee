/*
 * Sends HTTP requests through subclass senders, using the binary pair when BinaryContent is set
 * and the text pair otherwise, and retries attempts that end in an exception. Send loops
 * synchronously, while SendAsync starts each next attempt from the previous attempt's callback
 * with a raised retry count. Two static helpers build URLs: one adds an escaped query pair before
 * any fragment, the other fills '*' wildcards with random tokens.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Sends HTTP requests. Subclasses do the sending of one attempt; this class
	/// chooses text or binary and retries failed attempts up to <see cref="HttpRequestArgs.MaxRetries"/>.
	/// </summary>
	public abstract class HttpTransfer {

		private static readonly Random _Random = new Random();

		public abstract HttpResponseArgs SendBinary(HttpRequestArgs requestArgs);

		public abstract HttpResponseArgs SendText(HttpRequestArgs requestArgs);

		public abstract void SendBinaryAsync(HttpRequestArgs requestArgs, Action1<HttpResponseArgs> callback);

		public abstract void SendTextAsync(HttpRequestArgs requestArgs, Action1<HttpResponseArgs> callback);

		public abstract void Shutdown();

		public HttpResponseArgs Send(HttpRequestArgs requestArgs) {
			var retries = 0;
			while (true) {
				HttpResponseArgs responseArgs;
				try {
					// A thrown exception or a null response both become a response with Exception
					// set, so they are retried like any other failure.
					responseArgs = SendOnce(requestArgs);
				} catch (Exception ex) {
					responseArgs = new HttpResponseArgs(requestArgs) { Exception = ex };
				}
				if (responseArgs == null) {
					responseArgs = new HttpResponseArgs(requestArgs) { Exception = new Exception("No response.") };
				}
				responseArgs.Retries = retries;
				// Only Exception marks failure; an error StatusCode without an exception is
				// returned at once. With MaxRetries 2, up to three attempts run and the last one
				// carries Retries 2.
				if (responseArgs.Exception == null || retries >= requestArgs.MaxRetries) {
					return responseArgs;
				}
				retries++;
				_Log.Debug(String.Format("Retrying HTTP request to {0} ({1}/{2}).", requestArgs.Url, retries.ToString(), requestArgs.MaxRetries.ToString()));
			}
		}

		public void SendAsync(HttpRequestArgs requestArgs, Action1<HttpResponseArgs> callback) {
			DoSendAsync(requestArgs, callback, 0);
		}

		private void DoSendAsync(HttpRequestArgs requestArgs, Action1<HttpResponseArgs> callback, int retries) {
			// The caller's callback sees only the final response; a failed attempt below
			// MaxRetries starts the next attempt with retries + 1 instead.
			Action1<HttpResponseArgs> onResponse = delegate (HttpResponseArgs responseArgs) {
				if (responseArgs == null) {
					responseArgs = new HttpResponseArgs(requestArgs) { Exception = new Exception("No response.") };
				}
				responseArgs.Retries = retries;
				if (responseArgs.Exception != null && retries < requestArgs.MaxRetries) {
					_Log.Debug(String.Format("Retrying HTTP request to {0} ({1}/{2}).", requestArgs.Url, (retries + 1).ToString(), requestArgs.MaxRetries.ToString()));
					DoSendAsync(requestArgs, callback, retries + 1);
					return;
				}
				if (callback != null) {
					callback(responseArgs);
				}
			};
			try {
				if (requestArgs.BinaryContent != null) {
					SendBinaryAsync(requestArgs, onResponse);
				} else {
					SendTextAsync(requestArgs, onResponse);
				}
			} catch (Exception ex) {
				// A synchronous throw from the async sender takes the same retry path as a failure
				// reported through the callback.
				onResponse(new HttpResponseArgs(requestArgs) { Exception = ex });
			}
		}

		private HttpResponseArgs SendOnce(HttpRequestArgs requestArgs) {
			if (requestArgs.BinaryContent != null) {
				return SendBinary(requestArgs);
			}
			return SendText(requestArgs);
		}

		/// <summary>
		/// Appends a query parameter to a URL. A null value leaves the URL as it is.
		/// </summary>
		public static string AddQueryToUrl(string url, string key, string value) {
			if (url == null || key == null || value == null) {
				return url;
			}
			var fragment = "";
			var hashIndex = url.IndexOf('#');
			if (hashIndex >= 0) {
				fragment = url.Substring(hashIndex);
				url = url.Substring(0, hashIndex);
			}
			var separator = url.IndexOf('?') >= 0 ? (url.EndsWith("?") || url.EndsWith("&") ? "" : "&") : "?";
			return url + separator + Uri.EscapeDataString(key) + "=" + Uri.EscapeDataString(value) + fragment;
		}

		/// <summary>
		/// Replaces each '*' wildcard in a URL with a random lowercase token, so that
		/// requests to a wildcard host name are spread over distinct host names.
		/// </summary>
		public static string ReplaceWildcards(string url) {
			if (url == null || url.IndexOf('*') < 0) {
				return url;
			}
			var sb = new StringBuilder();
			// The shared Random is used under a lock because it is not thread-safe; each '*'
			// becomes eight characters drawn from 36.
			lock (_Random) {
				foreach (var c in url) {
					if (c == '*') {
						for (var i = 0; i < 8; i++) {
							sb.Append("abcdefghijklmnopqrstuvwxyz0123456789"[_Random.Next(36)]);
						}
					} else {
						sb.Append(c);
					}
				}
			}
			return sb.ToString();
		}

		private static ILog _Log = Log.GetLogger(typeof(HttpTransfer));
	}
}
