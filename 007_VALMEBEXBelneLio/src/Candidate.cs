using VALMEBEX.BelneLio.Sdp;
using VALMEBEX.BelneLio.Sdp.Ice;
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A wrapper for an SDP candidate attribute.
	/// </summary>
	public class Candidate
	{
		/// <summary>
		/// Gets or sets a value indicating whether the candidate was dispatched.
		/// </summary>
		/// <value>True if the candidate was dispatched; otherwise, false.</value>
		public bool Dispatched
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the index of the SDP media.
		/// </summary>
		/// <value>The index of the SDP media.</value>
		public int SdpMediaIndex
		{
			get;
			set;
		}

		/// <summary>
		/// Gets or sets the SDP candidate attribute.
		/// </summary>
		/// <value>The SDP candidate attribute.</value>
		public CandidateAttribute SdpCandidateAttribute
		{
			get { return _SdpCandidateAttribute; }
			set
			{
				// Protocol is re-derived from the attribute's protocol string on every set, so the
				// two stay in step. A null value throws here before anything is stored.
				Protocol = CandidateUtility.ProtocolTypeFromString(value.Protocol);
				_SdpCandidateAttribute = value;
			}
		}

		/// <summary>
		/// Gets or sets the turn transport protocol.
		/// </summary>
		/// <value>The turn transport protocol.</value>
		[Obsolete("Use RelayProtocol instead.")]
		public ProtocolType TurnTransportProtocol
		{
			// Alias of RelayProtocol: reads and writes go to the same field, so both always hold
			// the same value.
			get { return RelayProtocol; }
			set { RelayProtocol = value; }
		}

		/// <summary>
		/// Gets or sets the relay protocol.
		/// </summary>
		/// <value>The relay protocol.</value>
		public ProtocolType RelayProtocol
		{
			get { return _RelayProtocol; }
			set { _RelayProtocol = value; }
		}

		/// <summary>
		/// Defaults to Unknown until an SDP candidate attribute is assigned.
		/// </summary>
		internal ProtocolType Protocol
		{
			get { return _Protocol; }
			set { _Protocol = value; }
		}

		/// <summary>
		/// Gets the JSON-encoded object.
		/// </summary>
		/// <returns>The JSON-encoded object.</returns>
		public string ToJson()
		{
			return Candidate.ToJson(this);
		}

		/// <summary>
		/// Creates a candidate object from a JSON-encoded string.
		/// </summary>
		/// <param name="candidateJson">The JSON-encoded candiate.</param>
		/// <returns>The candiate object.</returns>
		public static Candidate FromJson(string candidateJson)
		{
			// Only "sdpCandidateAttribute" and "sdpMediaIndex" are read; any other name is
			// ignored.
			return JsonSerializer.DeserializeObject(candidateJson, delegate ()
			{
				return new Candidate();
			}, delegate (Candidate candidate, string name, string valueJson)
			{
				switch (name)
				{
					case "sdpCandidateAttribute":
						var sdpCandidateAttribute = JsonSerializer.DeserializeString(valueJson);
						if (sdpCandidateAttribute != null)
						{
							// Both "candidate:..." and "a=candidate:..." are accepted; the prefix
							// is added so Attribute.Parse always gets a full attribute line.
							if (!sdpCandidateAttribute.StartsWith("a="))
							{
								sdpCandidateAttribute = "a=" + sdpCandidateAttribute;
							}
							candidate.SdpCandidateAttribute = Sdp.Attribute.Parse(sdpCandidateAttribute) as CandidateAttribute;
						}
						break;
					case "sdpMediaIndex":
						// If DeserializeInteger yields null, .Value throws and the whole parse
						// fails.
						candidate.SdpMediaIndex = JsonSerializer.DeserializeInteger(valueJson).Value;
						break;
				}
			});
		}

		/// <summary>
		/// Gets the JSON-encoded object given a Candidate.
		/// </summary>
		/// <param name="candidate">The candidate.</param>
		/// <returns>The JSON-encoded object.</returns>
		public static string ToJson(Candidate candidate)
		{
			return JsonSerializer.SerializeObject(candidate, delegate (Candidate c, Dictionary<string, string> jsonObject)
			{
				var sdpCandidateAttribute = candidate.SdpCandidateAttribute;
				if (sdpCandidateAttribute != null)
				{
					var str = sdpCandidateAttribute.ToString();
					// The attribute is always written with the "a=" prefix. The key is left out
					// when there is no attribute, while sdpMediaIndex is always written.
					if (!str.StartsWith("a="))
					{
						str = "a=" + str;
					}
					jsonObject["sdpCandidateAttribute"] = JsonSerializer.SerializeString(str);
				}
				jsonObject["sdpMediaIndex"] = JsonSerializer.SerializeInteger(candidate.SdpMediaIndex);
			});
		}

		private CandidateAttribute _SdpCandidateAttribute;
		private ProtocolType _RelayProtocol = ProtocolType.Unknown;
		private ProtocolType _Protocol = ProtocolType.Unknown;
	}
}
