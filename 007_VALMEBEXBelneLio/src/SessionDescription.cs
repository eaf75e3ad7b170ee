using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// An offer or an answer: the SDP message with its type, as exchanged over signalling.
	/// </summary>
	public class SessionDescription
	{
		/// <summary>
		/// Gets or sets whether this is an offer or an answer.
		/// </summary>
		public SessionDescriptionType Type { get; set; }

		/// <summary>
		/// Gets or sets the SDP message.
		/// </summary>
		public Sdp.Message SdpMessage { get; set; }

		/// <summary>
		/// Gets or sets the tie-breaker of the connection that created this description.
		/// </summary>
		public string TieBreaker { get; set; }

		/// <summary>
		/// Gets or sets whether this description renegotiates an established session.
		/// </summary>
		public bool Renegotiation { get; set; }

		/// <summary>
		/// Gets whether this description is an offer.
		/// </summary>
		public bool IsOffer
		{
			get { return Type == SessionDescriptionType.Offer; }
		}

		/// <summary>
		/// Gets the session ID of the SDP origin, or -1 if there is none.
		/// </summary>
		public long SessionId
		{
			get
			{
				// A missing message or a missing origin both give -1, so callers can compare ids
				// without null checks.
				var origin = SdpMessage == null ? null : SdpMessage.Origin;
				return origin == null ? -1 : origin.SessionId;
			}
		}

		/// <summary>
		/// Gets the session version of the SDP origin, or -1 if there is none.
		/// </summary>
		public long SessionVersion
		{
			get
			{
				var origin = SdpMessage == null ? null : SdpMessage.Origin;
				return origin == null ? -1 : origin.SessionVersion;
			}
		}

		/// <summary>
		/// Gets the JSON-encoded description.
		/// </summary>
		public string ToJson()
		{
			return ToJson(this);
		}

		/// <summary>
		/// Gets the JSON-encoded form of a description: <c>{"type":"offer"|"answer","sdp":"v=0...","tieBreaker":...,"renegotiation":...}</c>.
		/// </summary>
		public static string ToJson(SessionDescription sessionDescription)
		{
			return JsonSerializer.SerializeObject(sessionDescription, delegate (SessionDescription d, Dictionary<string, string> jsonObject)
			{
				jsonObject["type"] = JsonSerializer.SerializeString(TypeToString(d.Type));
				// Null members are left out rather than written as JSON null. Type and
				// renegotiation are always written.
				if (d.SdpMessage != null)
				{
					jsonObject["sdp"] = JsonSerializer.SerializeString(d.SdpMessage.ToString());
				}
				if (d.TieBreaker != null)
				{
					jsonObject["tieBreaker"] = JsonSerializer.SerializeString(d.TieBreaker);
				}
				jsonObject["renegotiation"] = JsonSerializer.SerializeBoolean(d.Renegotiation);
			});
		}

		/// <summary>
		/// Creates a description from its JSON-encoded form.
		/// </summary>
		public static SessionDescription FromJson(string sessionDescriptionJson)
		{
			return JsonSerializer.DeserializeObject(sessionDescriptionJson, delegate ()
			{
				return new SessionDescription();
			}, delegate (SessionDescription d, string name, string valueJson)
			{
				// Unknown names are ignored, so extra fields do not fail the parse.
				switch (name)
				{
					case "type":
						d.Type = TypeFromString(JsonSerializer.DeserializeString(valueJson));
						break;
					case "sdp":
						var sdp = JsonSerializer.DeserializeString(valueJson);
						// A null "sdp" value leaves SdpMessage null, so Parse only ever gets a
						// real string.
						if (sdp != null)
						{
							d.SdpMessage = Sdp.Message.Parse(sdp);
						}
						break;
					case "tieBreaker":
						d.TieBreaker = JsonSerializer.DeserializeString(valueJson);
						break;
					case "renegotiation":
						var renegotiation = JsonSerializer.DeserializeBoolean(valueJson);
						// A null value reads as false rather than failing.
						d.Renegotiation = renegotiation.HasValue && renegotiation.Value;
						break;
				}
			});
		}

		private static string TypeToString(SessionDescriptionType type)
		{
			// Any value other than Answer is written as "offer".
			return type == SessionDescriptionType.Answer ? "answer" : "offer";
		}

		private static SessionDescriptionType TypeFromString(string type)
		{
			// Matching ignores case. Null or any other text throws instead of falling back to a
			// default.
			if (type != null && type.Equals("answer", StringComparison.OrdinalIgnoreCase))
			{
				return SessionDescriptionType.Answer;
			}
			if (type != null && type.Equals("offer", StringComparison.OrdinalIgnoreCase))
			{
				return SessionDescriptionType.Offer;
			}
			throw new Exception(string.Format("Unknown session description type '{0}'.", type));
		}
	}
}
