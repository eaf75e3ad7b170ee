/*
 * Holds a signalling client's request settings, builds the headers sent with requests and raises
 * its request and response events. The setters normalize input. A null request URL throws, and
 * wildcards in it are replaced. A null domain name falls back to the default and is cut down to a
 * bare host. Every event goes through RaiseBaseEvent, so an exception from a handler goes to
 * OnUnhandledException and is logged if no handler marks it handled; it is never thrown back to
 * the caller.
 */
using System;
using System.Collections.Specialized;

namespace VALMEBEX.BelneLio.Signalling {
	internal abstract class ClientBase : HttpWebRequestSender {
		private string _RequestUrl;
		private string _DomainName;
		private NameValueCollection Headers;

		public string RequestUrl {
			get {
				return _RequestUrl;
			}
			set {
				if (value == null) {
					throw new Exception("Request URL cannot be null.");
				}
				// Wildcards are replaced here, so the getter returns the expanded URL, not the
				// value assigned.
				_RequestUrl = HttpTransfer.ReplaceWildcards(value);
			}
		}
		public int RequestTimeout { get; set; }
		public int RequestMaxRetries { get; set; }
		public string DomainKey { get; set; }
		public string DomainName {
			get {
				return _DomainName;
			}
			set {
				if (value == null) {
					value = Defaults.DomainName;
				}
				_DomainName = SanitizeDomainName(value);
			}
		}
		public bool DisableBinary { get; set; }
		public ConcurrencyMode ConcurrencyMode { get; set; }

		public event Action1<UnhandledExceptionArgs> OnUnhandledException;
		public event Action1<MessageRequestCreatedArgs> OnRequestCreated;
		public event Action1<MessageRequestArgs> OnCreateHeaders;
		public event Action1<MessageResponseReceivedArgs> OnResponseReceived;
		public event Action1<HttpRequestCreatedArgs> OnHttpRequestCreated;
		public event Action1<HttpResponseReceivedArgs> OnHttpResponseReceived;

		internal void InternalOnRequestCreated(MessageRequestCreatedArgs e) {
			RaiseBaseEvent(OnRequestCreated, e, "OnRequestCreated");
		}

		internal void InternalOnCreateHeaders(MessageRequestArgs e) {
			RaiseBaseEvent(OnCreateHeaders, e, "OnCreateHeaders");
		}

		internal void InternalOnResponseReceived(MessageResponseReceivedArgs e) {
			RaiseBaseEvent(OnResponseReceived, e, "OnResponseReceived");
		}

		internal void InternalOnHttpRequestCreated(HttpRequestCreatedArgs e) {
			RaiseBaseEvent(OnHttpRequestCreated, e, "OnHttpRequestCreated");
		}

		internal void InternalOnHttpResponseReceived(HttpResponseReceivedArgs e) {
			RaiseBaseEvent(OnHttpResponseReceived, e, "OnHttpResponseReceived");
		}

		/// <summary>
		/// RequestMaxRetries stays 0 and DisableBinary false, and the DomainName assignment goes
		/// through the sanitizing setter.
		/// </summary>
		protected internal ClientBase() : base() {
			RequestTimeout = 15000;
			DomainKey = Defaults.DomainKey;
			DomainName = Defaults.DomainName;
			ConcurrencyMode = ConcurrencyMode.Low;
		}

		/// <summary>
		/// In High concurrency mode the first collection built is cached and the same instance is
		/// returned every time. OnCreateHeaders then fires only once, and later DomainName or
		/// DomainKey changes are not picked up. In any other mode a new collection is built on each
		/// call.
		/// </summary>
		protected NameValueCollection CreateHeaders() {
			NameValueCollection headers = null;
			if (ConcurrencyMode == ConcurrencyMode.High) {
				if (Headers == null) {
					Headers = CreateHeadersNoCache();
				}
				headers = Headers;
			} else {
				headers = CreateHeadersNoCache();
			}
			return headers;
		}

		private NameValueCollection CreateHeadersNoCache() {
			var headers = new NameValueCollection();
			// Only non-default values are sent, so a client left on both defaults sends neither
			// header.
			if (DomainName != Defaults.DomainName) {
				headers["X-VALMEBEX-DomainName"] = DomainName;
			}
			if (DomainKey != Defaults.DomainKey) {
				headers["X-VALMEBEX-DomainKey"] = DomainKey;
			}
			// Raised after the domain headers are set, so handlers see them and can add more to
			// the same collection before it is returned.
			InternalOnCreateHeaders(new MessageRequestArgs(headers));
			return headers;
		}

		private static string SanitizeDomainName(string domainName) {
			if (domainName.StartsWith("http://", StringComparison.Ordinal)) {
				domainName = domainName.Substring("http://".Length);
			} else if (domainName.StartsWith("https://", StringComparison.Ordinal)) {
				domainName = domainName.Substring("https://".Length);
			}
			var index = domainName.IndexOf("/", StringComparison.InvariantCulture);
			if (index != -1) {
				domainName = domainName.Substring(0, index);
			}
			return domainName;
		}

		private void RaiseBaseEvent<T>(Action1<T> eventMethod, T args, string eventName) {
			if (eventMethod != null) {
				try {
					eventMethod.Invoke(args);
				} catch (Exception ex) {
					var handled = RaiseUnhandledException(ex);
					if (!handled) {
						Unhandled.LogException(ex, string.Format("BaseClient -> {0}", eventName));
					}
				}
			}

		}

		protected bool RaiseUnhandledException(Exception exception) {
			// Copied to a local so the null check and the invoke use the same delegate.
			var unhandledException = OnUnhandledException;
			if (unhandledException != null) {
				var args = new UnhandledExceptionArgs(exception);
				try {
					unhandledException.Invoke(args);
				} catch (Exception ex) {
					Unhandled.LogException(ex, "BaseClient -> OnUnhandledException");
				}
				// Handled is read even if the handler threw, so whatever it set before failing
				// still counts; with no subscribers the result is false.
				return args.Handled;
			}
			return false;
		}

		protected string GetInvalidResponseMessage(MessageResponseArgs responseArgs) {
			var message = string.Format("Invalid response received from the server with status code {0}.", responseArgs.StatusCode.ToString());
			// Text content wins over binary, and binary is shown as a hex string; with neither,
			// only the status code is reported.
			if (responseArgs.TextContent != null) {
				message = string.Format("{0} Response body (text): {1}", message, responseArgs.TextContent);
			} else if (responseArgs.BinaryContent != null) {
				message = string.Format("{0} Response body (binary): {1}", message, BitAssistant.GetHexString(responseArgs.BinaryContent));
			}
			return message;
		}

		protected string GetEmptyResponseMessage(MessageResponseArgs responseArgs) {
			var message = string.Format("Empty response received from the server with status code {0}.", responseArgs.StatusCode.ToString());
			if (responseArgs.TextContent != null) {
				message = string.Format("{0} Response body (text): {1}", message, responseArgs.TextContent);
			} else if (responseArgs.BinaryContent != null) {
				message = string.Format("{0} Response body (binary): {1}", message, BitAssistant.GetHexString(responseArgs.BinaryContent));
			}
			return message;
		}
	}
}
