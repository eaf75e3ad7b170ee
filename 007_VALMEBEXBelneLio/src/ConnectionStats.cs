using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>Provides information about a connection used by your app, implementation, or the browser API underneath.</summary>
	public class ConnectionStats : BaseStats
	{
		/// <summary>Gets the external id.</summary>
		public string ExternalId { get; set; }
		/// <summary>Gets the state.</summary>
		public ConnectionState State { get; set; }

		/// <summary>Gets the media stream.</summary>
		public MediaStreamStats MediaStream
		{
			get
			{
				// First stream of any type, audio or video.
				return Utility.FirstOrDefault(MediaStreams);
			}
		}

		/// <summary>Gets the media streams.</summary>
		public MediaStreamStats[] MediaStreams { get; internal set; }

		/// <summary>Gets the audio stream.</summary>
		public MediaStreamStats AudioStream
		{
			get
			{
				return Utility.FirstOrDefault(AudioStreams);
			}
		}

		/// <summary>Gets the audio streams.</summary>
		public MediaStreamStats[] AudioStreams
		{
			get
			{
				// Always returns an array, empty when MediaStreams is null, so the quality and
				// score getters can loop without a null check.
				var audioStreams = new List<MediaStreamStats>();
				var mediaStreams = MediaStreams;
				if (mediaStreams != null)
				{
					foreach (var mediaStream in mediaStreams)
					{
						if (mediaStream.Type == StreamType.Audio)
						{
							audioStreams.Add(mediaStream);
						}
					}
				}
				return audioStreams.ToArray();
			}
		}

		/// <summary>Gets the video stream.</summary>
		public MediaStreamStats VideoStream
		{
			get
			{
				return Utility.FirstOrDefault(VideoStreams);
			}
		}

		/// <summary>Gets the video streams.</summary>
		public MediaStreamStats[] VideoStreams
		{
			get
			{
				var videoStreams = new List<MediaStreamStats>();
				var mediaStreams = MediaStreams;
				if (mediaStreams != null)
				{
					foreach (var mediaStream in mediaStreams)
					{
						if (mediaStream.Type == StreamType.Video)
						{
							videoStreams.Add(mediaStream);
						}
					}
				}
				return videoStreams.ToArray();
			}
		}

		/// <summary>The data stream.</summary>
		public DataStreamStats DataStream { get; internal set; }

		/// <summary>Gets the streams.</summary>
		public StreamStats[] Streams
		{
			get
			{
				// Media streams come first in their stored order, and the single data stream, if
				// any, comes last.
				var outStreams = new List<StreamStats>();
				var mss = MediaStreams;
				if (mss != null)
				{
					foreach (var ms in mss)
					{
						outStreams.Add(ms);
					}
				}
				var ds = DataStream;
				if (ds != null)
				{
					outStreams.Add(ds);
				}
				return outStreams.ToArray();
			}
		}

		/// <summary>Determines whether the connection is relayed.</summary>
		/// <returns><c>true</c> if the connection is relayed; otherwise, <c>false</c>.</returns>
		public bool IsRelayed
		{
			get
			{
				// True if any one stream is relayed. IsRelayed, IsReflexive and IsHost are checked
				// independently, so more than one can be true at once.
				var streams = Streams;
				if (streams != null)
				{
					foreach (var stream in streams)
					{
						if (stream.IsRelayed)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>Determines whether the connection is reflexive.</summary>
		/// <returns><c>true</c> if the connection is reflexive; otherwise, <c>false</c>.</returns>
		public bool IsReflexive
		{
			get
			{
				var streams = Streams;
				if (streams != null)
				{
					foreach (var stream in streams)
					{
						if (stream.IsReflexive)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>Determines whether the connection is host.</summary>
		/// <returns><c>true</c> if the connection is host; otherwise, <c>false</c>.</returns>
		public bool IsHost
		{
			get
			{
				var streams = Streams;
				if (streams != null)
				{
					foreach (var stream in streams)
					{
						if (stream.IsHost)
						{
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Returns the first stream whose Id matches. Returns null when MediaStreams is null or
		/// nothing matches. A null id matches a stream whose Id is null.
		/// </summary>
		public MediaStreamStats GetMediaStream(string mediaStreamId)
		{
			var mediaStreams = MediaStreams;
			if (mediaStreams == null)
			{
				return null;
			}
			foreach (var mediaStream in mediaStreams)
			{
				if (mediaStream.Id == mediaStreamId)
				{
					return mediaStream;
				}
			}
			return null;
		}

		public string ToJson()
		{
			return ToJson(this);
		}
		public static string ToJson(ConnectionStats connection)
		{
			return JsonSerializer.SerializeObject(connection, (obj, jsonObject) =>
			{
				obj.SerializeProperties(jsonObject);
			});
		}
		public static ConnectionStats FromJson(string connectionJson)
		{
			return JsonSerializer.DeserializeObject(connectionJson, () =>
			{
				return new ConnectionStats();
			}, (obj, key, valueJson) =>
			{
				obj.DeserializeProperties(key, valueJson);
			});
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			if (ExternalId != null)
			{
				jsonObject["externalId"] = JsonSerializer.SerializeString(ExternalId);
			}
			// State is always written; an enum value with no mapping is written as a null string.
			jsonObject["state"] = JsonSerializer.SerializeString(StateToString(State));
			if (MediaStreams != null)
			{
				jsonObject["mediaStreams"] = MediaStreamStats.ToJsonArray(MediaStreams);
			}
			if (DataStream != null)
			{
				jsonObject["dataStream"] = DataStreamStats.ToJson(DataStream);
			}
		}
		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "externalId":
					ExternalId = JsonSerializer.DeserializeString(valueJson);
					break;
				case "state":
					// A missing or unrecognised state string reads back as New.
					State = StateFromString(JsonSerializer.DeserializeString(valueJson));
					break;
				case "mediaStreams":
					// The whole array is replaced; the existing streams are not merged.
					MediaStreams = MediaStreamStats.FromJsonArray(valueJson);
					break;
				case "dataStream":
					DataStream = DataStreamStats.FromJson(valueJson);
					break;
			}
		}

		private string StateToString(ConnectionState state)
		{
			switch (state)
			{
				case ConnectionState.New:
					return "new";
				case ConnectionState.Initializing:
					return "initializing";
				case ConnectionState.Connecting:
					return "connecting";
				case ConnectionState.Connected:
					return "connected";
				case ConnectionState.Failing:
					return "failing";
				case ConnectionState.Failed:
					return "failed";
				case ConnectionState.Closing:
					return "closing";
				case ConnectionState.Closed:
					return "closed";
				default:
					return null;
			}
		}
		private ConnectionState StateFromString(string stateString)
		{
			switch (stateString)
			{
				case "new":
					return ConnectionState.New;
				case "initializing":
					return ConnectionState.Initializing;
				case "connecting":
					return ConnectionState.Connecting;
				case "connected":
					return ConnectionState.Connected;
				case "failing":
					return ConnectionState.Failing;
				case "failed":
					return ConnectionState.Failed;
				case "closing":
					return ConnectionState.Closing;
				case "closed":
					return ConnectionState.Closed;
				default:
					return ConnectionState.New;
			}
		}

		/// <summary>Gets the lowest media quality of the audio streams.</summary>
		public double AudioMediaQuality
		{
			get
			{
				// Starts at 1.0, the top of the range, so with no audio streams the result is 1.0.
				// For example, streams at 0.8 and 0.6 give 0.6.
				double ret = 1.0;
				foreach (var stream in AudioStreams)
				{
					ret = MathAssistant.Min(ret, stream.MediaQuality);
				}
				return ret;
			}
		}

		/// <summary>Gets the lowest media quality of the video streams.</summary>
		public double VideoMediaQuality
		{
			get
			{
				double ret = 1.0;
				foreach (var stream in VideoStreams)
				{
					ret = MathAssistant.Min(ret, stream.MediaQuality);
				}
				return ret;
			}
		}

		/// <summary>Gets the media quality, in the range <c>0</c> to <c>1</c>.</summary>
		public double MediaQuality
		{
			get
			{
				// The worse of the two kinds wins. For example, audio 0.9 and video 0.4 give 0.4,
				// and a connection with no streams reports 1.0.
				return MathAssistant.Min(AudioMediaQuality, VideoMediaQuality);
			}
		}

		/// <summary>Gets the lowest network quality of the audio streams.</summary>
		public double AudioNetworkQuality
		{
			get
			{
				double ret = 1.0;
				foreach (var stream in AudioStreams)
				{
					ret = MathAssistant.Min(ret, stream.NetworkQuality);
				}
				return ret;
			}
		}

		/// <summary>Gets the lowest network quality of the video streams.</summary>
		public double VideoNetworkQuality
		{
			get
			{
				double ret = 1.0;
				foreach (var stream in VideoStreams)
				{
					ret = MathAssistant.Min(ret, stream.NetworkQuality);
				}
				return ret;
			}
		}

		/// <summary>Gets the network quality, in the range <c>0</c> to <c>1</c>.</summary>
		public double NetworkQuality
		{
			get
			{
				// Same worst-of rule as MediaQuality. With no streams the result is 1.0.
				return MathAssistant.Min(AudioNetworkQuality, VideoNetworkQuality);
			}
		}

		/// <summary>Gets the lowest receiver network score of the audio streams.</summary>
		public double AudioReceiverNetworkScore
		{
			get
			{
				// The 5.0 ceiling is the top of the score range, so no audio streams yields 5.0.
				// Streams scoring 4.2 and 3.1 give 3.1.
				double ret = 5.0;
				foreach (var stream in AudioStreams)
				{
					ret = MathAssistant.Min(ret, stream.ReceiverNetworkScore);
				}
				return ret;
			}
		}

		/// <summary>Gets the lowest receiver network score of the video streams.</summary>
		public double VideoReceiverNetworkScore
		{
			get
			{
				double ret = 5.0;
				foreach (var stream in VideoStreams)
				{
					ret = MathAssistant.Min(ret, stream.ReceiverNetworkScore);
				}
				return ret;
			}
		}

		/// <summary>Gets the receiver network score, in the range <c>0</c> to <c>5</c>.</summary>
		public double ReceiverNetworkScore
		{
			get
			{
				// For example, audio 4.5 and video 2.0 give 2.0.
				return MathAssistant.Min(AudioReceiverNetworkScore, VideoReceiverNetworkScore);
			}
		}
	}
}
