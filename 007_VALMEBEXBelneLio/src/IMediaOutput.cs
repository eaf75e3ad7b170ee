/*
 * Media output element that sends frames to media inputs, handles control frames, SDP from the
 * output side and stats, and describes what it sends. It narrows IOutput to media elements and
 * adds bitrate and encoding bounds with a target, a CCM sequence number, and synchronization
 * details.
 */
namespace VALMEBEX.BelneLio {

	public interface IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> : IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat>, IElement, IMediaElement where TIOutput : IMediaOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> where TIInput : IMediaInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame> where TBuffer : MediaBuffer<TFormat, TBuffer> where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat> where TFormat : MediaFormat<TFormat> {

		/// <summary>
		/// Frames leave through OnRaiseFrame, the counterpart of IMediaInput.ProcessFrame and
		/// OnProcessFrame.
		/// </summary>
		event Action1<TFrame> OnRaiseFrame;

		event Action1<MediaControlFrame[]> OnRaiseControlFrameResponses;

		event Action1<MediaControlFrame[]> OnProcessControlFrames;

		event Action0 OnDisabledChange;

		event Action0 OnPausedChange;

		/// <summary>
		/// This event passes an object alongside the plain OnDisabledChange above.
		/// </summary>
		event Action1<object> OnDisabledChangeWithCaller;

		void ProcessControlFrames(MediaControlFrame[] controlFrames);

		Error ProcessSdpMediaDescriptionFromOutput(BelneLio.Sdp.MediaDescription mediaDescription, bool isOffer, bool isLocalDescription);

		/// <summary>
		/// Incrementing and reading the CCM sequence number are separate calls, so getting the new
		/// value takes two calls.
		/// </summary>
		void IncrementCcmSequenceNumber();

		int GetCcmSequenceNumber();

		void ProcessTrackStatsFromOutput(MediaTrackStats trackStats);

		void ProcessSourceStatsFromOutput(MediaSourceStats sourceStats);

		/// <summary>
		/// These output descriptors are all read-only, unlike the settable synchronization source
		/// and RTP stream id on the input side.
		/// </summary>
		bool OutputMuted { get; }

		long OutputSynchronizationSource { get; }

		string OutputRtpStreamId { get; }

		bool OutputDeactivated { get; }

		bool OutputSynchronizable { get; }

		/// <summary>
		/// Minimum, maximum and target bitrates each have an EncodingInfo counterpart below.
		/// </summary>
		int MinOutputBitrate { get; }

		int MaxOutputBitrate { get; }

		int TargetOutputBitrate { get; }

		EncodingInfo MinOutputEncoding { get; }

		EncodingInfo MaxOutputEncoding { get; }

		EncodingInfo TargetOutputEncoding { get; }

		/// <summary>
		/// Content is a read-only string on the output side, with no counterpart on IMediaInput.
		/// </summary>
		string Content { get; }

		long SystemDelay { get; }

		long GetPipelineSystemDelay(TFormat outputFormat);

	}
}
