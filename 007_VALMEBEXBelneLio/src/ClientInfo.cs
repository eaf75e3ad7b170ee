using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	/// <summary>
	/// Provides information about a client.
	/// </summary>
	public class ClientInfo : Info {

		/// <summary>
		/// This is the value IsSip compares Protocol against.
		/// </summary>
		public static string ProtocolSip {
			get {
				return "sip";
			}
		}

		/// <summary>
		/// Gets or sets the version.
		/// </summary>
		public string Version { get; set; }

		/// <summary>
		/// Gets or sets the protocol.
		/// </summary>
		public string Protocol { get; set; }

		/// <summary>
		/// Gets or sets the application ID.
		/// </summary>
		public string ApplicationId { get; set; }

		/// <summary>
		/// Gets or sets the user ID.
		/// </summary>
		public string UserId { get; set; }

		/// <summary>
		/// Gets or sets the user alias.
		/// </summary>
		public string UserAlias { get; set; }

		/// <summary>
		/// Gets or sets the device ID.
		/// </summary>
		public string DeviceId { get; set; }

		/// <summary>
		/// Gets or sets the device alias.
		/// </summary>
		public string DeviceAlias { get; set; }

		/// <summary>
		/// Gets or sets the external ID.
		/// </summary>
		public string ExternalId { get; set; }

		/// <summary>
		/// Gets or sets the tag.
		/// </summary>
		public string Tag { get; set; }

		/// <summary>
		/// Gets or sets the region.
		/// </summary>
		public string Region { get; set; }

		/// <summary>
		/// Gets or sets the roles.
		/// </summary>
		public string[] Roles { get; set; }

		/// <summary>
		/// Gets or sets the source's culture language.
		/// </summary>
		public string SourceLanguage { get; set; }

		/// <summary>
		/// Gets the IsSip flag.
		/// </summary>
		public bool IsSip {
			// String equality here is ordinal and case-sensitive. "SIP" gives false, and so does a
			// null Protocol.
			get {
				return (Protocol == ProtocolSip);
			}
		}

		/// <summary>
		/// Gets or sets the machine name.
		/// </summary>
		public string MachineName { get; set; }

		/// <summary>
		/// Gets or sets the core count.
		/// </summary>
		public int CoreCount { get; set; }

		/// <summary>
		/// Gets or sets the physical memory.
		/// </summary>
		public long PhysicalMemory { get; set; }

		/// <summary>
		/// Gets or sets the operating system.
		/// </summary>
		public string OperatingSystem { get; set; }

		/// <summary>
		/// Gets or sets the operating system version.
		/// </summary>
		public string OperatingSystemVersion { get; set; }

		/// <summary>
		/// Gets or sets the platform type, ex: .NET, Mono, Java.
		/// </summary>
		public string PlatformType { get; set; }

		/// <summary>
		/// Gets or sets the platform type version.
		/// </summary>
		public string PlatformTypeVersion { get; set; }

		/// <summary>
		/// Gets or sets the platform description.
		/// </summary>
		public string PlatformDescription { get; set; }

		/// <summary>
		/// Gets or sets the processor architecture.
		/// </summary>
		public string Architecture { get; set; }

		/// <summary>
		/// Gets or sets the report.
		/// </summary>
		public ClientReport Report { get; set; }

		/// <summary>
		/// Creates an empty instance.
		/// </summary>
		public ClientInfo() {
		}

		/// <summary>
		/// Creates an instance using the specified user and device IDs, and optional client ID.
		/// </summary>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="id">The client ID.</param>
		public ClientInfo(string userId, string deviceId, string id) : this(userId, null, deviceId, null, id, null, null, null) {
		}

		/// <summary>
		/// Creates an instance using the specified values.
		/// </summary>
		/// <param name="userId">The user ID.</param>
		/// <param name="userAlias">The user alias.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="deviceAlias">The device alias.</param>
		/// <param name="id">The client ID.</param>
		/// <param name="tag">The client tag.</param>
		/// <param name="roles">The roles.</param>
		/// <param name="protocol">The protocol.</param>
		public ClientInfo(string userId, string userAlias, string deviceId, string deviceAlias, string id, string tag, string[] roles, string protocol) : this(userId, userAlias, deviceId, deviceAlias, id, tag, roles, protocol, null) {
		}

		/// <summary>
		/// Creates an instance using the gven values.
		/// </summary>
		/// <param name="userId">The user ID.</param>
		/// <param name="userAlias">The user alias.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="deviceAlias">The device alias.</param>
		/// <param name="id">The client ID.</param>
		/// <param name="tag">The client tag.</param>
		/// <param name="roles">The roles.</param>
		/// <param name="protocol">The protocol.</param>
		/// <param name="region">The region.</param>
		public ClientInfo(string userId, string userAlias, string deviceId, string deviceAlias, string id, string tag, string[] roles, string protocol, string region) {
			// None of the values are checked. Every one of them may be null, including the three
			// IDs used by IsEquivalent.
			UserId = userId;
			UserAlias = userAlias;
			DeviceId = deviceId;
			DeviceAlias = deviceAlias;
			Id = id;
			Tag = tag;
			Roles = roles;
			Protocol = protocol;
			Region = region;
		}

		/// <summary>
		/// Every value is overwritten, and null clears it. UserId, DeviceId and Id are left
		/// untouched, so IsEquivalent gives the same result before and after.
		/// </summary>
		internal void Inflate(string userAlias, string deviceAlias, string tag, string[] roles) {
			UserAlias = userAlias;
			DeviceAlias = deviceAlias;
			Tag = tag;
			Roles = roles;

		}

		/// <summary>
		/// The copy keeps only UserId, DeviceId and Id, exactly the fields IsEquivalent compares. A
		/// deflated copy is therefore equivalent to its source, while aliases, tag, roles and
		/// machine details are dropped.
		/// </summary>
		internal ClientInfo Deflate() {
			return new ClientInfo {
				UserId = UserId,
				DeviceId = DeviceId,
				Id = Id
			};
		}

		/// <summary>
		/// Serializes this client information to a JSON object.
		/// </summary>
		/// <returns>The string.</returns>
		public string ToJson() {
			return ToJson(this);
		}

		/// <summary>
		/// Null strings are omitted. Base properties are written first, and any same-named key
		/// written here replaces them.
		/// </summary>
		protected override void SerializeProperties(Dictionary<string, string> jsonObject) {
			base.SerializeProperties(jsonObject);
			if (Version != null) {
				jsonObject["version"] = JsonSerializer.SerializeString(Version);
			}
			if (Protocol != null) {
				jsonObject["protocol"] = JsonSerializer.SerializeString(Protocol);
			}
			if (ApplicationId != null) {
				jsonObject["applicationId"] = JsonSerializer.SerializeString(ApplicationId);
			}
			if (UserId != null) {
				jsonObject["userId"] = JsonSerializer.SerializeString(UserId);
			}
			if (UserAlias != null) {
				jsonObject["userAlias"] = JsonSerializer.SerializeString(UserAlias);
			}
			if (DeviceId != null) {
				jsonObject["deviceId"] = JsonSerializer.SerializeString(DeviceId);
			}
			if (DeviceAlias != null) {
				jsonObject["deviceAlias"] = JsonSerializer.SerializeString(DeviceAlias);
			}
			if (ExternalId != null) {
				jsonObject["externalId"] = JsonSerializer.SerializeString(ExternalId);
			}
			if (Tag != null) {
				jsonObject["tag"] = JsonSerializer.SerializeString(Tag);
			}
			if (Region != null) {
				jsonObject["region"] = JsonSerializer.SerializeString(Region);
			}
			if (Roles != null) {
				jsonObject["roles"] = JsonSerializer.SerializeStringArray(Roles);
			}
			if (SourceLanguage != null) {
				jsonObject["sourceLanguage"] = JsonSerializer.SerializeString(SourceLanguage);
			}
			if (MachineName != null) {
				jsonObject["machineName"] = JsonSerializer.SerializeString(MachineName);
			}
			// Zero is treated as unset. CoreCount = 0 and a missing "coreCount" both read back as
			// 0. PhysicalMemory below follows the same rule.
			if (CoreCount != 0) {
				jsonObject["coreCount"] = JsonSerializer.SerializeInteger(CoreCount);
			}
			if (PhysicalMemory != 0) {
				jsonObject["physicalMemory"] = JsonSerializer.SerializeLong(PhysicalMemory);
			}
			if (OperatingSystem != null) {
				jsonObject["operatingSystem"] = JsonSerializer.SerializeString(OperatingSystem);
			}
			if (OperatingSystemVersion != null) {
				jsonObject["operatingSystemVersion"] = JsonSerializer.SerializeString(OperatingSystemVersion);
			}
			if (PlatformType != null) {
				jsonObject["platformType"] = JsonSerializer.SerializeString(PlatformType);
			}
			if (PlatformTypeVersion != null) {
				jsonObject["platformTypeVersion"] = JsonSerializer.SerializeString(PlatformTypeVersion);
			}
			if (PlatformDescription != null) {
				jsonObject["platformDescription"] = JsonSerializer.SerializeString(PlatformDescription);
			}
			if (Architecture != null) {
				jsonObject["architecture"] = JsonSerializer.SerializeString(Architecture);
			}
			if (Report != null) {
				jsonObject["report"] = ClientReport.ToJson(Report);
			}
		}

		/// <summary>
		/// The base class sees each key before this switch does. Unknown keys are ignored.
		/// </summary>
		protected override void DeserializeProperties(string key, string valueJson) {
			base.DeserializeProperties(key, valueJson);
			switch (key) {
				case "version":
					Version = JsonSerializer.DeserializeString(valueJson);
					break;
				case "protocol":
					Protocol = JsonSerializer.DeserializeString(valueJson);
					break;
				case "applicationId":
					ApplicationId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "userId":
					UserId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "userAlias":
					UserAlias = JsonSerializer.DeserializeString(valueJson);
					break;
				case "deviceId":
					DeviceId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "deviceAlias":
					DeviceAlias = JsonSerializer.DeserializeString(valueJson);
					break;
				case "externalId":
					ExternalId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "tag":
					Tag = JsonSerializer.DeserializeString(valueJson);
					break;
				case "region":
					Region = JsonSerializer.DeserializeString(valueJson);
					break;
				case "roles":
					Roles = JsonSerializer.DeserializeStringArray(valueJson);
					break;
				case "sourceLanguage":
					SourceLanguage = JsonSerializer.DeserializeString(valueJson);
					break;
				case "machineName":
					MachineName = JsonSerializer.DeserializeString(valueJson);
					break;
				case "coreCount":
					// If the deserializer yields null, the cast throws InvalidOperationException.
					// The same holds for the long cast on "physicalMemory".
					CoreCount = (int)JsonSerializer.DeserializeInteger(valueJson);
					break;
				case "physicalMemory":
					PhysicalMemory = (long)JsonSerializer.DeserializeLong(valueJson);
					break;
				case "operatingSystem":
					OperatingSystem = JsonSerializer.DeserializeString(valueJson);
					break;
				case "operatingSystemVersion":
					OperatingSystemVersion = JsonSerializer.DeserializeString(valueJson);
					break;
				case "platformType":
					PlatformType = JsonSerializer.DeserializeString(valueJson);
					break;
				case "platformTypeVersion":
					PlatformTypeVersion = JsonSerializer.DeserializeString(valueJson);
					break;
				case "platformDescription":
					PlatformDescription = JsonSerializer.DeserializeString(valueJson);
					break;
				case "architecture":
					Architecture = JsonSerializer.DeserializeString(valueJson);
					break;
				case "report":
					Report = ClientReport.FromJson(valueJson);
					break;
			}
		}

		/// <summary>
		/// Serializes the specified client information into a JSON representation.
		/// </summary>
		/// <param name="clientInfo">The client information to serialize.</param>
		public static string ToJson(ClientInfo clientInfo) {
			// Writes the base fields and this class's fields into one object through
			// SerializeProperties.
			return JsonSerializer.SerializeObject(clientInfo, (info, dict) => info.SerializeProperties(dict));
		}

		/// <summary>
		/// Deserializes the specified client information JSON and returns a new client information object.
		/// </summary>
		/// <param name="clientInfoJson">The client information JSON to deserialize.</param>
		public static ClientInfo FromJson(string clientInfoJson) {
			// Always builds a ClientInfo. Fields absent from the JSON keep their defaults: null, 0
			// or false.
			return JsonSerializer.DeserializeObject(clientInfoJson, () => new ClientInfo(), (info, key, value) => info.DeserializeProperties(key, value));
		}

		/// <summary>
		/// Gets the JSON array from the specified array of client information.
		/// </summary>
		/// <param name="clientInfos">An array of client information for which a JSON array of strings should be returned.</param>
		public static string ToJsonArray(ClientInfo[] clientInfos) {
			// Each element is written with the same rules as ToJson(ClientInfo).
			return JsonSerializer.SerializeObjectArray(clientInfos, (obj) => ToJson(obj));
		}

		/// <summary>
		/// Gets the array of client information from the specified JSON.
		/// </summary>
		/// <param name="clientInfosJson">The JSON used to deserialize the array of client information.</param>
		public static ClientInfo[] FromJsonArray(string clientInfosJson) {
			// A null list from the serializer is returned as null, not as an empty array.
			var list = JsonSerializer.DeserializeObjectArray(clientInfosJson, (str) => FromJson(str));
			return list == null ? null : list.ToArray();
		}

		/// <summary>
		/// Checks whether the given user, device and client IDs are equivalent to those of this instance.
		/// </summary>
		/// <param name="userId">The user ID.</param>
		/// <param name="deviceId">The device ID.</param>
		/// <param name="id">The client ID.</param>
		public bool IsEquivalent(string userId, string deviceId, string id) {
			// All three comparisons are ordinal. Null equals null, so two instances whose three
			// IDs are all null count as equivalent.
			return (userId == UserId && deviceId == DeviceId && id == Id);
		}

		/// <summary>
		/// Checks whether the given user, device and client IDs are equivalent to those of this instance.
		/// </summary>
		/// <param name="clientInfo">The client info.</param>
		public bool IsEquivalent(ClientInfo clientInfo) {
			// A null argument gives false rather than throwing.
			return (clientInfo != null && IsEquivalent(clientInfo.UserId, clientInfo.DeviceId, clientInfo.Id));
		}

		/// <summary>
		/// Checks whether the given user, device and client IDs are equivalent to those of this instance.
		/// </summary>
		/// <param name="connectionInfo">The client/connection info.</param>
		public bool IsEquivalent(ConnectionInfo connectionInfo) {
			// The connection's ClientId is compared against this instance's Id. User and device
			// IDs are compared field by field.
			return (connectionInfo != null && IsEquivalent(connectionInfo.UserId, connectionInfo.DeviceId, connectionInfo.ClientId));
		}
	}
}
