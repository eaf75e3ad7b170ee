/*
 * Media input element that receives frames from media outputs and takes part in control frame
 * exchange, SDP processing and stats. It narrows IInput so that both ends of a link must be media
 * elements. Fields carrying the synchronization source, RTP stream id, bitrate bounds and system
 * delay describe the incoming side.
 */
namespace VALMEBEX.BelneLio {

	/// <summary>
	/// The constraints repeat IInput's but require IMediaOutput and IMediaInput, so plain inputs
	/// and outputs cannot join here.
	/// </summary>
	public interface IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> : IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IElement, IMediaElement where TIOutput : IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> where TIInput : IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame> where TBuffer : MediaBuffer<TFormat, TBuffer> where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat> where TFormat : MediaFormat<TFormat> {

		ProcessFramePolicy ProcessFramePolicy { get; set; }

		/// <summary>
		/// OnRaiseControlFrames and ProcessControlFrameResponses pair by signature with
		/// IMediaOutput.ProcessControlFrames and OnRaiseControlFrameResponses, all carrying
		/// MediaControlFrame arrays.
		/// </summary>
		event Action1<MediaControlFrame[]> OnRaiseControlFrames;

		event Action1<TFrame> OnProcessFrame;

		event Action1<MediaControlFrame[]> OnProcessControlFrameResponses;

		event Action0 OnDisabledChange;

		event Action0 OnPausedChange;

		/// <summary>
		/// ProcessFrame returns a bool, while OnProcessFrame exposes the same frame to subscribers.
		/// </summary>
		bool ProcessFrame(TFrame frame);

		void ProcessControlFrameResponses(MediaControlFrame[] controlFrameResponses);

		/// <summary>
		/// SDP media descriptions are checked from the input side and any problem comes back as an
		/// Error; the two flags say whether the description is an offer and whether it is local.
		/// </summary>
		Error ProcessSdpMediaDescriptionFromInput(BelneLio.Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription);

		void ProcessTrackStatsFromInput(MediaTrackStats trackStats);

		void ProcessSinkStatsFromInput(MediaSinkStats sinkStats);

		bool InputMuted { get; }

		/// <summary>
		/// The synchronization source and RTP stream id are settable here but read-only on
		/// IMediaOutput.
		/// </summary>
		long InputSynchronizationSource { get; set; }

		string InputRtpStreamId { get; set; }

		bool InputDeactivated { get; }

		/// <summary>
		/// Inputs expose only minimum and maximum bitrate and encoding; outputs add a target.
		/// </summary>
		int MinInputBitrate { get; }

		int MaxInputBitrate { get; }

		EncodingInfo MinInputEncoding { get; }

		EncodingInfo MaxInputEncoding { get; }

		long SystemDelay { get; }

		/// <summary>
		/// GetPipelineSystemDelay takes a format, and IMediaOutput has the same signature.
		/// </summary>
		long GetPipelineSystemDelay(TFormat outputFormat);

	}
}
