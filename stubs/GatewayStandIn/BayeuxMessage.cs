// Stand-in for the gateway and media server (they can't be had here): the Bayeux envelope of the gateway's HTTP signalling.
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.StandIn
{
	/// <summary>
	/// A Bayeux message as the signalling client posts it and reads it back (<c>channel</c>, <c>id</c>,
	/// <c>clientId</c>, <c>data</c>, <c>ext</c>, <c>advice</c>, <c>successful</c>, <c>error</c>...).
	/// Fields are kept as raw JSON values, so nothing the client sends is lost.
	/// </summary>
	public class BayeuxMessage
	{
		public const string HandshakeChannel = "/meta/handshake";
		public const string ConnectChannel = "/meta/connect";
		public const string DisconnectChannel = "/meta/disconnect";
		public const string SubscribeChannel = "/meta/subscribe";
		public const string ServicePrefix = "/service/";

		/// <summary>Extension carrying the gateway messages (register, unregister; the notify-joins of a handshake reply).</summary>
		public const string MetaExtension = "fm.meta";

		/// <summary>Extension carrying server actions (a subscribe to the client's push channel).</summary>
		public const string ServerActionsExtension = "fm.server";

		/// <summary>Extension carrying the long-poll timeout of the server, in milliseconds.</summary>
		public const string TimeoutExtension = "fm.timeout";

		private readonly Dictionary<string, string> _Fields = new Dictionary<string, string>();
		private Dictionary<string, string> _Extensions;

		public BayeuxMessage()
		{
		}

		public BayeuxMessage(string channel)
		{
			Channel = channel;
		}

		public string Channel
		{
			get { return GetString("channel"); }
			set { SetString("channel", value); }
		}

		public string Id
		{
			get { return GetString("id"); }
			set { SetString("id", value); }
		}

		public string ClientId
		{
			get { return GetString("clientId"); }
			set { SetString("clientId", value); }
		}

		public string Version
		{
			get { return GetString("version"); }
			set { SetString("version", value); }
		}

		public string Error
		{
			get { return GetString("error"); }
			set { SetString("error", value); }
		}

		public bool Successful
		{
			get
			{
				string json;
				return _Fields.TryGetValue("successful", out json) && JsonSerializer.DeserializeBoolean(json) == true;
			}
			set { _Fields["successful"] = JsonSerializer.SerializeBoolean(value); }
		}

		/// <summary>The <c>data</c> field as raw JSON (a gateway message object for /service/message and pushes).</summary>
		public string DataJson
		{
			get { return GetRaw("data"); }
			set { SetRaw("data", value); }
		}

		/// <summary>The <c>advice</c> field as raw JSON.</summary>
		public string AdviceJson
		{
			get { return GetRaw("advice"); }
			set { SetRaw("advice", value); }
		}

		public string[] SupportedConnectionTypes
		{
			get
			{
				var json = GetRaw("supportedConnectionTypes");
				return json == null ? null : JsonSerializer.DeserializeStringArray(json);
			}
			set { SetRaw("supportedConnectionTypes", value == null ? null : JsonSerializer.SerializeStringArray(value)); }
		}

		public string[] Subscription
		{
			get
			{
				var json = GetRaw("subscription");
				if (json == null)
				{
					return null;
				}
				if (json.StartsWith("["))
				{
					return JsonSerializer.DeserializeStringArray(json);
				}
				return new string[] { JsonSerializer.DeserializeString(json) };
			}
			set { SetRaw("subscription", value == null ? null : JsonSerializer.SerializeStringArray(value)); }
		}

		public bool IsService
		{
			get { return Channel != null && Channel.StartsWith(ServicePrefix); }
		}

		public string GetExtensionJson(string name)
		{
			if (_Extensions == null)
			{
				return null;
			}
			string json;
			return _Extensions.TryGetValue(name, out json) ? json : null;
		}

		public void SetExtensionJson(string name, string valueJson)
		{
			if (_Extensions == null)
			{
				_Extensions = new Dictionary<string, string>();
			}
			if (valueJson == null)
			{
				_Extensions.Remove(name);
			}
			else
			{
				_Extensions[name] = valueJson;
			}
		}

		/// <summary>Creates the reply to this message: same channel, same id, the given outcome.</summary>
		public BayeuxMessage CreateReply(bool successful, string error)
		{
			var reply = new BayeuxMessage(Channel);
			reply.Id = Id;
			reply.ClientId = ClientId;
			reply.Successful = successful;
			if (!successful && error != null)
			{
				reply.Error = error;
			}
			return reply;
		}

		public string ToJson()
		{
			return JsonSerializer.SerializeObject<BayeuxMessage>(this, delegate (BayeuxMessage message, Dictionary<string, string> jsonObject)
			{
				foreach (var field in message._Fields)
				{
					jsonObject[field.Key] = field.Value;
				}
				if (message._Extensions != null && message._Extensions.Count > 0)
				{
					jsonObject["ext"] = JsonSerializer.SerializeObject<Dictionary<string, string>>(message._Extensions, delegate (Dictionary<string, string> extensions, Dictionary<string, string> extObject)
					{
						foreach (var extension in extensions)
						{
							extObject[extension.Key] = extension.Value;
						}
					});
				}
			});
		}

		public static BayeuxMessage FromJson(string json)
		{
			return JsonSerializer.DeserializeObject<BayeuxMessage>(json, delegate
			{
				return new BayeuxMessage();
			}, delegate (BayeuxMessage message, string name, string valueJson)
			{
				if (name == "ext")
				{
					message._Extensions = JsonSerializer.DeserializeObject<Dictionary<string, string>>(valueJson, delegate
					{
						return new Dictionary<string, string>();
					}, delegate (Dictionary<string, string> extensions, string extensionName, string extensionJson)
					{
						extensions[extensionName] = extensionJson;
					});
				}
				else
				{
					message._Fields[name] = valueJson;
				}
			});
		}

		/// <summary>Parses a request body: a JSON array of messages (a single object is taken as an array of one).</summary>
		public static BayeuxMessage[] FromJsonArray(string json)
		{
			if (json == null)
			{
				return null;
			}
			json = json.Trim();
			if (json.StartsWith("{"))
			{
				var single = FromJson(json);
				return single == null ? null : new BayeuxMessage[] { single };
			}
			var list = JsonSerializer.DeserializeObjectArray<BayeuxMessage>(json, new Function1<string, BayeuxMessage>(FromJson));
			return list == null ? null : list.ToArray();
		}

		public static string ToJsonArray(BayeuxMessage[] messages)
		{
			return JsonSerializer.SerializeObjectArray<BayeuxMessage>(messages, delegate (BayeuxMessage message)
			{
				return message.ToJson();
			});
		}

		private string GetRaw(string name)
		{
			string json;
			if (!_Fields.TryGetValue(name, out json) || json == null || json == "null")
			{
				return null;
			}
			return json;
		}

		private void SetRaw(string name, string json)
		{
			if (json == null)
			{
				_Fields.Remove(name);
			}
			else
			{
				_Fields[name] = json;
			}
		}

		private string GetString(string name)
		{
			var json = GetRaw(name);
			return json == null ? null : JsonSerializer.DeserializeString(json);
		}

		private void SetString(string name, string value)
		{
			SetRaw(name, value == null ? null : JsonSerializer.SerializeString(value));
		}
	}
}
