using System;
using System.Text;
using System.Collections.Generic;
using Org.BouncyCastle.Crypto.Parameters;
using System.Linq;
namespace VALMEBEX.BelneLio {
/**
	 * Represents a media connection.
	 */
public class MediaStreamInfo : StreamInfo {
/**
		 * <p>Indicates if media send has been muted.</p>
		 * <p>The default value is <c>false</c>.</p>
		 */
public  bool SendMuted { get; set; }
/**
		 * <p>Indicates if media send unmuting is disabled.</p>
		 * <p>The default value is <c>false</c>.</p>
		 */
public  bool SendUnmuteDisabled { get; set; }
/**
		 * <p>Indicates if media send is disabled.</p>
		 * <p>The default value is <c>false</c>.</p>
		 */
public  bool SendDisabled { get; set; }
/**
		 * <p>Indicates if media receive is disabled.</p>
		 * <p>The default value is <c>false</c>.</p>
		 */
public  bool ReceiveDisabled { get; set; }
/**
		 * <p>Gets the formats that may be sent.</p>
		 */
public FormatInfo[] SendFormats { get; set; }
/**
		 * Gets the formats that may be received.
		 */
public FormatInfo[] ReceiveFormats { get; set; }
/**
		 * <p>Gets the codec parameters that may be sent.</p>
		 */
public EncodingInfo[] SendEncodings { get; set; }
/**
		 * Gets the codec parameters that may be received.
		 */
public EncodingInfo[] ReceiveEncodings { get; set; }
/**
		 * <p>Gets a suggested default for the displayable string describing the content associated with the
		 * media that may be sent.</p>
		 */
public string SendContent { get; set; }
/**
		 * <p>Gets a suggested defaultidentifier for the displayable string describing the content associated with the
		 * media that may be received.</p>
		 */
public string ReceiveContent { get; set; }
/**
		 * <p>Gets or sets the direction in which the media stream will send and receive media.</p>
		 * <p>Returns SendReceive if the direction is currently unset.</p>
		 */
public  string Direction {
		// The direction is not stored. It is rebuilt on each read from SendDisabled and
		// ReceiveDisabled, so it can only express what those two flags hold.
		get {
			return StreamDirectionHelper.SetReceiveDisabled(StreamDirectionHelper.SetSendDisabled("inactive", SendDisabled), ReceiveDisabled);
		}
		// Only the two disabled flags change. SendMuted and SendUnmuteDisabled are left as they
		// are.
		set {
			SendDisabled = StreamDirectionHelper.IsSendDisabled(value);
			ReceiveDisabled = StreamDirectionHelper.IsReceiveDisabled(value);
		}
	}
/// <summary>
/// -1 is the no-preference value, and it is the one value left out of the JSON.
/// </summary>
int _LocalBandwidth = -1;
/**
		 * <p>Gets the maximum amount of bandwidth in kbps that the local endpoint will send.</p>
		 * <p>A value of -1 indicates no local endpoint preference.</p>
		 */
public int LocalBandwidth {
		get {
			return _LocalBandwidth;
		} set {
			_LocalBandwidth = value;
		}
	}
int _RemoteBandwidth = -1;
/**
		 * <p>Gets the maximum amount of bandwidth in kbps that the remote endpoint will send.</p>
		 * <p>A value of -1 indicates no remote endpoint preference.</p>
		 */
public int RemoteBandwidth {
		get {
			return _RemoteBandwidth;
		} set {
			_RemoteBandwidth = value;
		}
	}
/**
		 * <p>Gets or sets the max frame width.</p>
		 * <p>A value of 0 indicates no preference.</p>
		 * <p>Default is 0.</p>
		 */
public int MaxFrameWidth { get; set; }
/**
		 * <p>Gets or sets the max frame height.</p>
		 * <p>A value of 0 indicates no preference.</p>
		 * <p>Default is 0.</p>
		 */
public int MaxFrameHeight { get; set; }
/**
		 * <p>Returns the first media sender or null if none.</p>
		 */
public MediaSenderInfo Sender { get {
		return Utility.FirstOrDefault(Senders);
	} }
/**
		 * <p>Gets an array of media senders for the stream.</p>
		 */
public MediaSenderInfo[] Senders { get; set; }
/**
		 * <p>Returns the first media receiver or null if none.</p>
		 */
public MediaReceiverInfo Receiver { get {
		return Utility.FirstOrDefault(Receivers);
	} }
/**
		 * <p>Gets the media receivers for the stream.</p>
		 */
public MediaReceiverInfo[] Receivers { get; set; }
/**
	 * <p>Gets the stream's control transport id or null if not set.</p>
	 */
public string ControlTransportId { get; set; }
/**
	 * <p>Gets the websocket stream id.</p>
	 */
public int WebSocketStreamId { get; set; }
/**
		 * <p>Gets the JSON for this media stream info.</p>
		 */
public string ToJson() {
	return ToJson(this);
}
/**
		 * <p>Gets the JSON for the given media stream info.</p>
		 */
public static  string ToJson(MediaStreamInfo mediaStreamInfo) {
		// The callback runs the virtual SerializeProperties, so base and derived properties end up
		// in one dictionary.
		return JsonSerializer.SerializeObject(mediaStreamInfo, delegate(MediaStreamInfo info, Dictionary<String, String> dict) {
			info.SerializeProperties(dict);
		});
	}
/**
		 * <p>Returns the media stream info object represented by the given JSON.</p>
		 */
public static  MediaStreamInfo FromJson(string mediaStreamInfoJson) {
		return JsonSerializer.DeserializeObject(mediaStreamInfoJson, delegate() {
			return new MediaStreamInfo();
		}, delegate(MediaStreamInfo info, String key, String value) {
			info.DeserializeProperties(key, value);
		});
	}
/**
		 * <p>Returns the JSON for the given media stream info array.</p>
		 */
public static  string ToJsonArray(MediaStreamInfo[] mediaStreamInfos) {
		return JsonSerializer.SerializeObjectArray(mediaStreamInfos, delegate(MediaStreamInfo mediaStreamInfo) {
			return ToJson(mediaStreamInfo);
		});
	}
/**
		 * <p>Returns the media stream info object represented by the given JSON.</p>
		 */
public static  MediaStreamInfo[] FromJsonArray(string mediaStreamInfosJson) {
		var info = JsonSerializer.DeserializeObjectArray(mediaStreamInfosJson, delegate(String mediaStreamInfoJson) {
			return FromJson(mediaStreamInfoJson);
		});
		// A null result from the array deserializer is passed through as null, not turned into an
		// empty array.
		if (info == null) return null;
		return info.ToArray();
	}
/// <summary>
/// Properties at their defaults are left out of the JSON: false flags, null arrays and strings, -1
/// bandwidths and 0 frame sizes. Reading the JSON back leaves those omitted properties at the same
/// defaults. Base properties are written first, so a key written again here replaces the base
/// value.
/// </summary>
protected override void SerializeProperties(Dictionary<String, String> jsonObject) {
	base.SerializeProperties(jsonObject);
	if (SendMuted)
		jsonObject["sendMuted"] = JsonSerializer.SerializeBoolean(SendMuted);
	if (SendUnmuteDisabled)
		jsonObject["sendUnmuteDisabled"] = JsonSerializer.SerializeBoolean(SendUnmuteDisabled);
	if (SendDisabled)
		jsonObject["sendDisabled"] = JsonSerializer.SerializeBoolean(SendDisabled);
	if (ReceiveDisabled)
		jsonObject["receiveDisabled"] = JsonSerializer.SerializeBoolean(ReceiveDisabled);
	if (SendFormats != null)
		jsonObject["sendFormats"] = FormatInfo.ToJsonArray(SendFormats);
	if (ReceiveFormats != null)
		jsonObject["receiveFormats"] = FormatInfo.ToJsonArray(ReceiveFormats);
	if (SendEncodings != null)
		jsonObject["sendEncodings"] = EncodingInfo.ToJsonArray(SendEncodings);
	if (ReceiveEncodings != null)
		jsonObject["receiveEncodings"] = EncodingInfo.ToJsonArray(ReceiveEncodings);
	if (SendContent != null)
		jsonObject["sendContent"] = JsonSerializer.SerializeString(SendContent);
	if (ReceiveContent != null)
		jsonObject["receiveContent"] = JsonSerializer.SerializeString(ReceiveContent);
	if (LocalBandwidth != -1)
		jsonObject["localBandwidth"] = JsonSerializer.SerializeInteger(LocalBandwidth);
	if (RemoteBandwidth != -1)
		jsonObject["remoteBandwidth"] = JsonSerializer.SerializeInteger(RemoteBandwidth);
	if (MaxFrameWidth != 0)
		jsonObject["maxFrameWidth"] = JsonSerializer.SerializeInteger(MaxFrameWidth);
	if (MaxFrameHeight != 0)
		jsonObject["maxFrameHeight"] = JsonSerializer.SerializeInteger(MaxFrameHeight);
	if (Senders != null)
		jsonObject["senders"] = MediaSenderInfo.ToJsonArray(Senders);
	if (Receivers != null)
		jsonObject["receivers"] = MediaReceiverInfo.ToJsonArray(Receivers);
	if (ControlTransportId != null)
		jsonObject["controlTransportId"] = JsonSerializer.SerializeString(ControlTransportId);
	if (WebSocketStreamId != -1)
		jsonObject["webSocketStreamId"] = JsonSerializer.SerializeInteger(WebSocketStreamId);
}
/// <summary>
/// Every key goes to the base class first, and keys not listed here are ignored by this switch. The
/// Value reads throw if a JSON value deserialises to null.
/// </summary>
protected override void DeserializeProperties(String key, String valueJson) {
	base.DeserializeProperties(key, valueJson);
	switch (key) {
		case "sendMuted":
			SendMuted = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "sendUnmuteDisabled":
			SendUnmuteDisabled = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "sendDisabled":
			SendDisabled = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "receiveDisabled":
			ReceiveDisabled = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "sendFormats":
			SendFormats = FormatInfo.FromJsonArray(valueJson);
			break;
		case "receiveFormats":
			ReceiveFormats = FormatInfo.FromJsonArray(valueJson);
			break;
		case "sendEncodings":
			SendEncodings = EncodingInfo.FromJsonArray(valueJson);
			break;
		case "receiveEncodings":
			ReceiveEncodings = EncodingInfo.FromJsonArray(valueJson);
			break;
		case "sendContent":
			SendContent = JsonSerializer.DeserializeString(valueJson);
			break;
		case "receiveContent":
			ReceiveContent = JsonSerializer.DeserializeString(valueJson);
			break;
		case "localBandwidth":
			LocalBandwidth = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "remoteBandwidth":
			RemoteBandwidth = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "maxFrameWidth":
			MaxFrameWidth = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "maxFrameHeight":
			MaxFrameHeight = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "senders":
			Senders = MediaSenderInfo.FromJsonArray(valueJson);
			break;
		case "receivers":
			Receivers = MediaReceiverInfo.FromJsonArray(valueJson);
			break;
		case "controlTransportId":
			ControlTransportId = JsonSerializer.DeserializeString(valueJson);
			break;
		case "webSocketStreamId":
			WebSocketStreamId = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
	}
}
/// <summary>
/// Builds sender and receiver infos from the current snapshot and pairs each one with the entry of
/// the same Id in the previous snapshot. With no previous snapshot, every entry is built with a
/// null previous value.
/// </summary>
internal void PopulateInfos(MediaStreamStats stats, MediaStreamStats lastStats) {
		bool isFirst = lastStats == null;

		var transportStats = stats.Transport;
		// When the stats carry no transport, TransportId and ControlTransportId keep whatever
		// values they already had.
		if (transportStats != null) {
			TransportId = transportStats.Id;
			var rtcpTransportStats = transportStats.RtcpTransport;
			// The object casts force a reference comparison. An RTCP transport that is the same
			// instance as the RTP transport goes to the else branch, so the control id then equals
			// the transport id.
			if (rtcpTransportStats != null && (object)rtcpTransportStats != (object)transportStats) {
				ControlTransportId = rtcpTransportStats.Id;
			}
			else {
				ControlTransportId = TransportId;
			}
		}
		var senders = isFirst ? stats.Senders : Info.ProcessArray(stats.Senders, lastStats.Senders);
		if (senders != null) {
			Senders = new MediaSenderInfo[senders.Length];
			for (int i = 0; i < senders.Length; i++) {
				var sender = stats.Senders[i];
				// A sender missing from the previous snapshot also gets a null previous value,
				// just as on the first sample.
				var lastSender = isFirst ? null : FindMatchingSender(lastStats.Senders, sender.Id);
				Senders[i] = new MediaSenderInfo(sender, lastSender);
			}
		}
		var receivers = isFirst ? stats.Receivers : Info.ProcessArray(stats.Receivers, lastStats.Receivers);
		if (receivers != null) {
			Receivers = new MediaReceiverInfo[receivers.Length];
			for (int i = 0; i < receivers.Length; i++) {
				var receiver = stats.Receivers[i];
				var lastReceiver = isFirst ? null : FindMatchingReceiver(lastStats.Receivers, receiver.Id);
				Receivers[i] = new MediaReceiverInfo(receiver, lastReceiver);
			}
		}
	}
/// <summary>
/// Linear search by Id. Returns null for a null array or when nothing matches; if ids repeat, the
/// first match wins.
/// </summary>
MediaSenderStats FindMatchingSender(MediaSenderStats[] senders, string id){
		if (senders != null) {
			foreach (var sender in senders) {
				if (sender.Id == id) {
					return sender;
				}
			}
		}
		return null;
	}
MediaReceiverStats FindMatchingReceiver(MediaReceiverStats[] receivers, string id) {
		if (receivers != null) {
			foreach (var receiver in receivers) {
				if (receiver.Id == id) {
					return receiver;
				}
			}
		}
		return null;
	}
}
/**
	 * <p>Represents a set of media stream stats.</p>
	 */
public class MediaStreamStats : StreamStats {
/**
		 * <p>Gets the direction of the media stream.</p>
		 */
public  StreamDirection Direction { get; internal set; }
/**
		 * <p>Gets the maximum bitrate measured across all media senders.</p>
		 */
public  int MaxSendBitrate { get; internal set; }
/**
		 * <p>Gets the maximum bitrate measured across all media receivers.</p>
		 */
public  int MaxReceiveBitrate { get; internal set; }
/**
		 * <p>Returns the first media sender or null if none.</p>
		 */
public MediaSenderStats Sender { get {
		// Null for a null or empty Senders array.
		if (Senders == null || Senders.Length == 0) return null;
		return Senders[0];
	} }
/**
		 * <p>Gets an array of media senders for the stream.</p>
		 */
public MediaSenderStats[] Senders { get; internal set; }
/**
		 * <p>Returns the first media receiver or null if none.</p>
		 */
public MediaReceiverStats Receiver { get {
		if (Receivers == null || Receivers.Length == 0) return null;
		return Receivers[0];
	} }
/**
		 * <p>Gets an array of media receivers for the stream.</p>
		 */
public MediaReceiverStats[] Receivers { get; internal set; }
/**
		 * <p>Gets the JSON for this media stream.</p>
		 */
public string ToJson() {
	return ToJson(this);
}
/**
		 * <p>Gets the JSON for the given media stream.</p>
		 */
public static  string ToJson(
		MediaStreamStats mediaStream) {
		return JsonSerializer.SerializeObject(mediaStream, delegate(MediaStreamStats obj, Dictionary<String, String> jsonObject) {
			obj.SerializeProperties(jsonObject);
		});
	}
/**
		 * <p>Reads a media stream instance from the given JSON object.</p>
		 */
public static  MediaStreamStats FromJson(string mediaStreamJson) {
		return JsonSerializer.DeserializeObject(mediaStreamJson, delegate() {
			return new MediaStreamStats();
		}, delegate(MediaStreamStats obj, String key, String valueJson) {
			obj.DeserializeProperties(key, valueJson);
		});
	}
/**
		 * <p>Returns the JSON for the given media stream array.</p>
		 */
public static  string ToJsonArray(MediaStreamStats[] mediaStreams) {
		return JsonSerializer.SerializeObjectArray(mediaStreams, delegate(MediaStreamStats mediaStream) {
			return ToJson(mediaStream);
		});
	}
/**
		 * <p>Returns the media stream info object represented by the given JSON.</p>
		 */
public static  MediaStreamStats[] FromJsonArray(string mediaStreamsJson) {
		var stats = JsonSerializer.DeserializeObjectArray(mediaStreamsJson, delegate(String mediaStreamJson) {
			return FromJson(mediaStreamJson);
		});
		if (stats == null) return null;
		return stats.ToArray();
	}
public MediaStreamStats(){
}
/// <summary>
/// Direction and both bitrates are always written; senders and receivers only when their arrays are
/// set.
/// </summary>
protected override void SerializeProperties(Dictionary<String, String> jsonObject) {
	base.SerializeProperties(jsonObject);
	jsonObject["direction"] = JsonSerializer.SerializeString(StreamDirectionHelper.DirectionToString(Direction));
	jsonObject["maxSendBitrate"] = JsonSerializer.SerializeInteger(MaxSendBitrate);
	jsonObject["maxReceiveBitrate"] = JsonSerializer.SerializeInteger(MaxReceiveBitrate);
	if (Senders != null)
		jsonObject["senders"] = MediaSenderStats.ToJsonArray(Senders);
	if (Receivers != null)
		jsonObject["receivers"] = MediaReceiverStats.ToJsonArray(Receivers);
}
protected override void DeserializeProperties(String key, String valueJson) {
	base.DeserializeProperties(key, valueJson);
	switch (key) {
		case "direction":
			Direction = StreamDirectionHelper.DirectionFromString(JsonSerializer.DeserializeString(valueJson));
			break;
		case "maxSendBitrate":
			MaxSendBitrate = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "maxReceiveBitrate":
			MaxReceiveBitrate = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "senders":
			Senders = MediaSenderStats.FromJsonArray(valueJson);
			break;
		case "receivers":
			Receivers = MediaReceiverStats.FromJsonArray(valueJson);
			break;
	}
}
/**
		 * Gets the quality of the media transmitted by all senders on the stream.
		 */
public double SenderMediaQuality { get {
		var mediaQuality = 1.0;
		if (Senders != null) {
			foreach (var sender in Senders) {
				mediaQuality = MathAssistant.Min(mediaQuality, sender.GetMediaQuality(Type == StreamType.Audio));
			}
		}
		return mediaQuality;
	} }
/**
		 * Gets the quality of the media received by all receivers on the stream.
		 */
public double ReceiverMediaQuality { get {
		var mediaQuality = 1.0;
		if (Receivers != null) {
			foreach (var receiver in Receivers) {
				mediaQuality = MathAssistant.Min(mediaQuality, receiver.GetMediaQuality(Type == StreamType.Audio));
			}
		}
		return mediaQuality;
	} }
/**
		 * Gets the media quality, represented as lowest on the set of the values returned by SenderMediaQuality and ReceiverMediaQuality.
		 */
public double MediaQuality { get {
		return MathAssistant.Min(SenderMediaQuality, ReceiverMediaQuality);
	} }
/**
		 * Gets the quality of the network connecting all senders on the stream.
		 */
public double SenderNetworkQuality { get {
		var networkQuality = 1.0;
		if (Senders != null) {
			foreach (var sender in Senders) {
				networkQuality = MathAssistant.Min(networkQuality, sender.NetworkQuality);
			}
		}
		return networkQuality;
	} }
/**
		 * Gets the quality of the network connecting all receivers on the stream.
		 */
public double ReceiverNetworkQuality { get {
		var networkQuality = 1.0;
		if (Receivers != null) {
			foreach (var receiver in Receivers) {
				networkQuality = MathAssistant.Min(networkQuality, receiver.NetworkQuality);
			}
		}
		return networkQuality;
	} }
/**
		 * Gets the network quality, represented as lowest on the set of the values returned by SenderNetworkQuality and ReceiverNetworkQuality.
		 */
public double NetworkQuality { get {
		return MathAssistant.Min(SenderNetworkQuality, ReceiverNetworkQuality);
	} }
/**
		 * Gets the MOS estimate of the quality of the network connecting all receivers on the stream.
		 */
public double ReceiverNetworkScore { get {
		var networkScore = 5.0;
		if (Receivers != null) {
			foreach (var receiver in Receivers) {
				networkScore = MathAssistant.Min(networkScore, receiver.NetworkScore);
			}
		}
		return networkScore;
	} }
}
/**
	 * Represents information about media track.
	 */
public class MediaTrackInfo : Info {
/// <summary>
/// Nullable so that an unknown state stays distinct from false. Null values are left out of the
/// JSON.
/// </summary>
public bool? Stopped { get; set; }
public bool? Detached { get; set; }
public bool? Muted { get; set; }
public MediaTrackInfo() {}
/**
		 * Gets the report.
		 */
public MediaTrackReport Report { get; set; }
/**
		 * <p>Creates media track info from a set of media track stats.</p>
		 */
public MediaTrackInfo(MediaTrackStats stats, MediaTrackStats lastStats) {
		Id = stats.Id;
		Detached = lastStats == null ? stats.Detached : Info.ProcessBoolean(stats.Detached, lastStats.Detached);
		Muted = lastStats == null ? stats.Muted : Info.ProcessBoolean(stats.Muted, lastStats.Muted);
		Stopped = lastStats == null ? stats.Stopped : Info.ProcessBoolean(stats.Stopped, lastStats.Stopped);
		Report = new MediaTrackReport(stats, lastStats);
	}
/**
		 * <p>Gets the JSON for this media track info.</p>
		 */
public string ToJson() {
	return ToJson(this);
}
/**
		 * <p>Gets the JSON for the given media track info.</p>
		 */
public static  string ToJson(MediaTrackInfo mediaTrackInfo) {
		return JsonSerializer.SerializeObject(mediaTrackInfo, delegate(MediaTrackInfo info, Dictionary<String, String> dict) {
			info.SerializeProperties(dict);
		});
	}
/**
		 * <p>Returns the media track info object represented by the given JSON.</p>
		 */
public static  MediaTrackInfo FromJson(string mediaTrackInfoJson) {
		return JsonSerializer.DeserializeObject(mediaTrackInfoJson, delegate() {
			return new MediaTrackInfo();
		}, delegate(MediaTrackInfo info, String key, String value) {
			info.DeserializeProperties(key, value);
		});
	}
/**
		 * <p>Returns the JSON for the given media track info array.</p>
		 */
public static  string ToJsonArray(MediaTrackInfo[] mediaTrackInfos) {
		return JsonSerializer.SerializeObjectArray(mediaTrackInfos, delegate(MediaTrackInfo MediaTrackInfo) {
			return ToJson(MediaTrackInfo);
		});
	}
/**
		 * <p>Returns the media track info object represented by the given JSON.</p>
		 */
public static  MediaTrackInfo[] FromJsonArray(string mediaTrackInfosJson) {
		var info = JsonSerializer.DeserializeObjectArray(mediaTrackInfosJson, delegate(String mediaTrackInfoJson) {
			return FromJson(mediaTrackInfoJson);
		});
		if (info == null) return null;
		return info.ToArray();
	}
protected override void SerializeProperties(Dictionary<String, String> jsonObject) {
	base.SerializeProperties(jsonObject);
	if (Stopped != null)
		jsonObject["stopped"] = JsonSerializer.SerializeBoolean(Stopped);
	if (Detached != null)
		jsonObject["detached"] = JsonSerializer.SerializeBoolean(Detached);
	if (Muted != null)
		jsonObject["muted"] = JsonSerializer.SerializeBoolean(Muted);
	if (Report != null)
		jsonObject["report"] = Report.ToJson();
}
protected override void DeserializeProperties(String key, String valueJson) {
	base.DeserializeProperties(key, valueJson);
	switch (key) {
		case "stopped":
			Stopped = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "detached":
			Detached = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "muted":
			Muted = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "report":
			Report = MediaTrackReport.FromJson(valueJson);
			break;
	}
}
}
/**
	 * Represents stats about a media track.
	 */
public class MediaTrackStats : BaseStats, IEquivalent<MediaTrackStats> {
/**
		 * Gets a value indicating if the source is stopped.
		 */
public  bool Stopped { get; internal set; }
/**
		 * Gets a value indicating if the source is detached.
		 */
public  bool Detached { get; internal set; }
/**
		 * Gets a value indicating if the source is muted.
		 */
public  bool Muted { get; internal set; }
/**
		 * <p>Gets the first synchronization source identifier.</p>
		 */
public  long SynchronizationSource { get {
		// Zero is returned when the array is null or empty.
		if (SynchronizationSources == null || SynchronizationSources.Length == 0) return 0L;
		return SynchronizationSources[0];
	} }
/**
		 * <p>Gets the synchronization source identifiers for the track.</p>
		 */
public  long[] SynchronizationSources { get; internal set; }
/**
		 * <p>Gets the first RTP stream identifier.</p>
		 */
public  string RtpStreamId { get {
		// Null when the array is null or empty.
		if (RtpStreamIds == null || RtpStreamIds.Length == 0) return null;
		return RtpStreamIds[0];
	} }
/**
		 * <p>Gets the RTP stream identifiers for the track.</p>
		 */
public  string[] RtpStreamIds { get; internal set; }
/**
		 * <p>Gets the first repaired RTP stream identifier.</p>
		 */
public  string RepairedRtpStreamId { get {
		if (RepairedRtpStreamIds == null || RepairedRtpStreamIds.Length == 0) return null;
		return RepairedRtpStreamIds[0];
	} }
/**
		 * <p>Gets the repaired RTP stream identifiers for the track.</p>
		 */
public  string[] RepairedRtpStreamIds { get; internal set; }
/**
		 * <p>Gets the maximum used bitrate for the track.</p>
		 */
public  int MaxBitrate { get; internal set; }
/**
		 * <p>Gets the minimum used bitrate for the track.</p>
		 */
public  int MinBitrate { get; internal set; }
/**
		 * <p>Gets the bitrate of the track.</p>
		 */
public  int Bitrate { get; internal set; }
/**
		 * <p>Gets the frame width of the track.</p>
		 */
public  int FrameWidth { get; internal set; }
/**
		 * <p>Gets the frame height of the track.</p>
		 */
public  int FrameHeight { get; internal set; }
/**
		 * <p>Gets the frame rate of the track.</p>
		 */
public  double FrameRate { get; internal set; }
/**
		 * <p>Gets the total number of frames sent for the track.</p>
		 */
public  long FramesSent { get; internal set; }
/**
		 * <p>Gets the total number of frames received for the track.</p>
		 */
public  long FramesReceived { get; internal set; }
/**
		 * <p>Gets the total number of frames dropped for the track.</p>
		 */
public  long FramesDropped { get; internal set; }
/**
		 * <p>Gets the total number of corrupted frames received for the track.</p>
		 */
public  long FramesCorrupted { get; internal set; }
/**
		 * <p>Gets the total number of frames decoded for the track.</p>
		 */
public  long FramesDecoded { get; internal set; }
/**
		 * <p>Gets the total number of frames encoded for the track.</p>
		 */
public  long FramesEncoded { get; internal set; }
/**
		 * <p>Gets the expected frame rate.</p>
		 */
public  double ExpectedFrameRate { get; internal set; }
/**
		 * <p>Gets the JSON for this track.</p>
		 */
public string ToJson() {
	return ToJson(this);
}
/**
		 * <p>Gets the JSON for the given media track.</p>
		 */
public static  string ToJson(
		MediaTrackStats mediaTrack) {
		return JsonSerializer.SerializeObject(mediaTrack, delegate(MediaTrackStats obj, Dictionary<String, String> jsonObject) {
			obj.SerializeProperties(jsonObject);
		});
	}
/**
		 * <p>Reads a media track instance from the given JSON object.</p>
		 */
public static  MediaTrackStats FromJson(string mediaTrackJson) {
		return JsonSerializer.DeserializeObject(mediaTrackJson, delegate() {
			return new MediaTrackStats();
		}, delegate(MediaTrackStats obj, String key, String valueJson) {
			obj.DeserializeProperties(key, valueJson);
		});
	}
/**
		 * <p>Returns the JSON for the given media track array.</p>
		 */
public static  string ToJsonArray(MediaTrackStats[] mediaTracks) {
		return JsonSerializer.SerializeObjectArray(mediaTracks, delegate(MediaTrackStats mediaTrack) {
			return ToJson(mediaTrack);
		});
	}
/**
		 * <p>Returns the media track info object represented by the given JSON.</p>
		 */
public static  MediaTrackStats[] FromJsonArray(string mediaTracksJson) {
		var stats = JsonSerializer.DeserializeObjectArray(mediaTracksJson, delegate(String mediaTrackJson) {
			return FromJson(mediaTrackJson);
		});
		if (stats == null) return null;
		return stats.ToArray();
	}
/// <summary>
/// Unlike the info classes, every listed property is written even at its default value.
/// </summary>
protected override void SerializeProperties(Dictionary<String, String> jsonObject) {
	base.SerializeProperties(jsonObject);
	jsonObject["stopped"] = JsonSerializer.SerializeBoolean(Stopped);
	jsonObject["detached"] = JsonSerializer.SerializeBoolean(Detached);
	jsonObject["muted"] = JsonSerializer.SerializeBoolean(Muted);
	jsonObject["ssrcs"] = JsonSerializer.SerializeLongArray(SynchronizationSources);
	jsonObject["minBitrate"] = JsonSerializer.SerializeInteger(MinBitrate);
	jsonObject["maxBitrate"] = JsonSerializer.SerializeInteger(MaxBitrate);
	jsonObject["bitrate"] = JsonSerializer.SerializeInteger(Bitrate);
	jsonObject["frameWidth"] = JsonSerializer.SerializeInteger(FrameWidth);
	jsonObject["frameHeight"] = JsonSerializer.SerializeInteger(FrameHeight);
	jsonObject["frameRate"] = JsonSerializer.SerializeDouble(FrameRate);
	jsonObject["framesSent"] = JsonSerializer.SerializeLong(FramesSent);
	jsonObject["framesReceived"] = JsonSerializer.SerializeLong(FramesReceived);
	jsonObject["framesDecoded"] = JsonSerializer.SerializeLong(FramesDecoded);
	jsonObject["framesDropped"] = JsonSerializer.SerializeLong(FramesDropped);
	jsonObject["framesCorrupted"] = JsonSerializer.SerializeLong(FramesCorrupted);
	jsonObject["framesEncoded"] = JsonSerializer.SerializeLong(FramesEncoded);
}
protected override void DeserializeProperties(String key, String valueJson) {
	base.DeserializeProperties(key, valueJson);
	switch (key) {
		case "stopped":
			Stopped = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "detached":
			Detached = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "muted":
			Muted = JsonSerializer.DeserializeBoolean(valueJson).Value;
			break;
		case "ssrcs":
			SynchronizationSources = JsonSerializer.DeserializeLongArray(valueJson);
			break;
		case "minBitrate":
			MinBitrate = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "maxBitrate":
			MaxBitrate = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "bitrate":
			Bitrate = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "frameWidth":
			FrameWidth = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "frameHeight":
			FrameHeight = JsonSerializer.DeserializeInteger(valueJson).Value;
			break;
		case "frameRate":
			FrameRate = JsonSerializer.DeserializeDouble(valueJson).Value;
			break;
		case "framesSent":
			FramesSent = JsonSerializer.DeserializeLong(valueJson).Value;
			break;
		case "framesReceived":
			FramesReceived = JsonSerializer.DeserializeLong(valueJson).Value;
			break;
		case "framesDecoded":
			FramesDecoded = JsonSerializer.DeserializeLong(valueJson).Value;
			break;
		case "framesDropped":
			FramesDropped = JsonSerializer.DeserializeLong(valueJson).Value;
			break;
		case "framesCorrupted":
			FramesCorrupted = JsonSerializer.DeserializeLong(valueJson).Value;
			break;
		case "framesEncoded":
			FramesEncoded = JsonSerializer.DeserializeLong(valueJson).Value;
			break;
	}
}
public MediaTrackStats(){
}
/// <summary>
/// Compares field by field. The SSRC arrays count as equal when both are null or when they hold the
/// same values in the same order. FrameRate is compared for exact equality.
/// </summary>
public bool IsEquivalent(MediaTrackStats instance) {
		if (instance == null)
			return false;
		return instance.Stopped == Stopped &&
			instance.Detached == Detached &&
			instance.Muted == Muted &&
			(instance.SynchronizationSources == SynchronizationSources || (instance.SynchronizationSources != null && SynchronizationSources != null && instance.SynchronizationSources.SequenceEqual(SynchronizationSources))) &&
			instance.MinBitrate == MinBitrate &&
			instance.MaxBitrate == MaxBitrate &&
			instance.Bitrate == Bitrate &&
			instance.FrameWidth == FrameWidth &&
			instance.FrameHeight == FrameHeight &&
			instance.FrameRate == FrameRate &&
			instance.FramesSent == FramesSent &&
			instance.FramesReceived == FramesReceived &&
			instance.FramesDecoded == FramesDecoded &&
			instance.FramesDropped == FramesDropped &&
			instance.FramesCorrupted == FramesCorrupted &&
			instance.FramesEncoded == FramesEncoded;
	}
/// <summary>
/// Video quality is the measured frame rate divided by one less than the expected rate, clamped to
/// 0..1. Audio, a rate of zero or less, or an expected rate of 1 or less all count as full quality.
/// For example, 24 fps against an expected 30 gives 24 / 29 ≈ 0.83, while 29 fps already gives 1.0.
/// </summary>
public double GetMediaQuality(bool audio) {
		if (audio) {
			return 1.0;
		}
		var frameRate = FrameRate;
		if (frameRate <= 0.0) {
			return 1.0;
		}
		// Subtracting one lets a stream running one frame per second short of the target still
		// score 1.0.
		var expected = ExpectedFrameRate - 1.0;
		if (expected <= 0.0) {
			return 1.0;
		}
		return MathAssistant.Max(0.0, MathAssistant.Min(1.0, frameRate / expected));
	}
}
}
