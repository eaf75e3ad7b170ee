/*
 * Base for objects that carry named JSON extensions, plus the reserved extension names and channel
 * helpers shared by subclasses. The extension set is created lazily on first access. Assigning the
 * Extensions property merges the given values into the existing set instead of replacing it.
 * Setting a value through this class marks the object dirty. The static channel helpers convert
 * between a single channel and a channel array and check each channel with ValidateChannel,
 * throwing on the first invalid one unless validation is turned off.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Signalling {

	[Serializable]
	internal abstract class Extensible : Dynamic {

		private Extensions _Extensions;

		public static string MetaExtensionName {
			get {
				return "fm.meta";
			}
		}

		public static string RemoteClientExtensionName {
			get {
				return "fm.remoteClient";
			}
		}

		public static string ServerTimeoutExtensionName {
			get {
				return "fm.timeout";
			}
		}

		public static string UserIdExtensionName {
			get {
				return "fm.userId";
			}
		}

		public static string DeviceIdExtensionName {
			get {
				return "fm.deviceId";
			}
		}

		public static string StreamIdExtensionName {
			get {
				return "fm.streamId";
			}
		}

		public static string AuthTokenExtensionName {
			get {
				return "fm.authToken";
			}
		}

		public static string TagExtensionName {
			get {
				return "fm.tag";
			}
		}

		public static string AcknowledgementExtensionName {
			get {
				return "fm.ack";
			}
		}

		public static string ServerActionsExtensionName {
			get {
				return "fm.server";
			}
		}

		public static string DisableBinaryExtensionName {
			get {
				return "fm.dbin";
			}
		}

		public Extensions Extensions {
			get {
				if (_Extensions == null) {
					_Extensions = new Extensions();
				}
				return _Extensions;
			}
			// Merges rather than replaces: names missing from value are kept, and each copied
			// value is checked again as JSON by the two-argument SetValueJson. Assigning null
			// leaves the extensions unchanged.
			set {
				if (_Extensions == null) {
					_Extensions = new Extensions();
				}
				if (value != null) {
					foreach (var name in value.Names) {
						_Extensions.SetValueJson(name, value.GetValueJson(name));
					}
				}
			}
		}

		public int ExtensionCount {
			get {
				return Extensions.Count;
			}
		}

		public List<string> ExtensionNames {
			get {
				return Extensions.Names;
			}
		}

		/// <summary>
		/// Copies without JSON validation and overwrites names already present. The loop runs over
		/// a freshly built list of names, so copying from this same object is not disturbed.
		/// </summary>
		public void CopyExtensions(Extensible extensible) {
			foreach (var name in extensible.ExtensionNames) {
				SetExtensionValueJson(name, extensible.GetExtensionValueJson(name), false);
			}
		}

		public void SetExtensionValueJson(string name, string valueJson) {
			// Validates the value as JSON; a null value removes the extension instead.
			Extensions.SetValueJson(name, valueJson);
			IsDirty = true;
		}

		public void SetExtensionValueJson(string name, string valueJson, bool validate) {
			Extensions.SetValueJson(name, valueJson, validate);
			IsDirty = true;
		}

		public string GetExtensionValueJson(string name) {
			return Extensions.GetValueJson(name);
		}

		public string MetaJson {
			get {
				return GetExtensionValueJson(MetaExtensionName);
			}
			set {
				SetExtensionValueJson(MetaExtensionName, value);
			}
		}

		/// <summary>
		/// Returns the first channel, or null for a null or empty array.
		/// </summary>
		protected static string SharedGetChannel(string[] channels) {
			if (channels == null || channels.Length == 0) {
				return null;
			}
			return channels[0];
		}

		protected static string[] SharedSetChannel(string channel) {
			return SharedSetChannel(channel, true);
		}

		/// <summary>
		/// A null channel yields a null array rather than an error; otherwise the channel is
		/// wrapped in a one-element array.
		/// </summary>
		protected static string[] SharedSetChannel(string channel, bool validate) {
			if (channel == null) {
				return null;
			}
			string error = null;
			if (validate && !ValidateChannel(channel, out error)) {
				throw new Exception(string.Format("Invalid channel. {0}", error));
			}
			return new[] { channel };
		}

		protected static string[] SharedGetChannels(string[] channels) {
			return channels;
		}

		protected static string[] SharedSetChannels(string[] channels) {
			return SharedSetChannels(channels, true);
		}

		/// <summary>
		/// Returns the same array unchanged after checking each element; a null array passes
		/// straight through.
		/// </summary>
		protected static string[] SharedSetChannels(string[] channels, bool validate) {
			if (channels != null) {
				foreach (var channel in channels) {
					string error = null;
					if (validate && !ValidateChannel(channel, out error)) {
						throw new Exception(string.Format("Invalid channel. {0}", error));
					}
				}
			}
			return channels;
		}

		/// <summary>
		/// Checks in order that the channel is not null, starts with a slash, has no asterisk and
		/// is not reserved according to MetaChannels. For example "chat" fails on the missing
		/// slash, and "/a*" fails on the asterisk.
		/// </summary>
		public static bool ValidateChannel(string channel, out string error) {
			if (channel == null) {
				error = "Channel is null.";
				return false;
			}
			if (!channel.StartsWith("/", StringComparison.Ordinal)) {
				error = "Channel must start with a forward-slash (/).";
				return false;
			}
			if (channel.IndexOf("*", StringComparison.Ordinal) >= 0) {
				error = "Channel may not contain asterisks (*).";
				return false;
			}
			if (MetaChannels.IsReservedChannel(channel)) {
				error = "Channel is reserved.";
				return false;
			}
			error = null;
			return true;
		}
	}
}
