/*
 * Audio and video stream contract adding bandwidth and bitrate limits, mute flags per direction,
 * codec preference and disabling, simulcast mode, encoding, and bitrate request and notification
 * traffic.
 */
namespace VALMEBEX.BelneLio {

	public interface IMediaStream : IStream {

		/// <summary>
		/// LocalBandwidth is settable while RemoteBandwidth is read-only.
		/// </summary>
		int LocalBandwidth { get; set; }

		int RemoteBandwidth { get; }

		int MaxSendBitrate { get; set; }

		int MaxReceiveBitrate { get; set; }

		string LocalCanonicalName { get; }

		string RemoteCanonicalName { get; }

		bool InputMuted { get; set; }

		bool OutputMuted { get; set; }

		string[] PreferredCodecs { get; set; }

		/// <summary>
		/// Codecs are addressed by name string here; IAudioStream also exposes bool properties for
		/// four codecs.
		/// </summary>
		bool GetCodecDisabled(string name);

		void SetCodecDisabled(string name, bool disabled);

		EncodingInfo RemoteEncoding { get; set; }

		SimulcastMode SimulcastMode { get; set; }

		MediaStreamInfo Info { get; }

		TransportInfo ControlTransportInfo { get; }

		event Action1<EncodingInfo> OnLocalEncodingDisabled;

		event Action1<EncodingInfo> OnLocalEncodingEnabled;

		event Action1<BitrateRequest> OnDiscardBitrateRequest;

		event Action1<BitrateNotification> OnDiscardBitrateNotification;

		/// <summary>
		/// Raising a request or notification returns a bool, and the OnDiscard events carry the
		/// same BitrateRequest and BitrateNotification types.
		/// </summary>
		bool RaiseBitrateRequest(BitrateRequest bitrateRequest);

		bool RaiseBitrateNotification(BitrateNotification bitrateNotification);

		/// <summary>
		/// RemoteMuted is settable here, unlike the other remote-side members, which are read-only.
		/// </summary>
		bool RemoteMuted { get; set; }

		StreamDirection CachedLocalDirection { get; }

		bool RemoteRequestedDeactivation { get; }

	}
}
