/*
 * Local media contract that builds on IMedia with a start and stop lifecycle, source input
 * selection for audio and video, and encoding and simulcast settings. Start and Stop resolve with
 * the implementing type, and paired events report muting, unmuting, starting and stopping per
 * kind.
 */
namespace VALMEBEX.BelneLio {

	/// <summary>
	/// TLocalMedia must be a reference type and is what Start and Stop resolve with, so callers
	/// receive the concrete media object.
	/// </summary>
	public interface ILocalMedia<TLocalMedia, TIAudioTrack, TIVideoTrack> : IMedia<TIAudioTrack, TIVideoTrack> where TLocalMedia : class where TIAudioTrack : IAudioTrack where TIVideoTrack : IVideoTrack {

		LocalMediaState State { get; }

		/// <summary>
		/// Source inputs are listed asynchronously; a returned SourceInput can then be assigned
		/// directly or passed to the Change methods below.
		/// </summary>
		Future<SourceInput[]> GetAudioSourceInputs();

		Future<SourceInput[]> GetVideoSourceInputs();

		SourceInput AudioSourceInput { get; set; }

		SourceInput VideoSourceInput { get; set; }

		/// <summary>
		/// Changing a source returns a Future, unlike assigning the SourceInput property.
		/// </summary>
		Future<object> ChangeAudioSourceInput(SourceInput audioSourceInput);

		Future<object> ChangeVideoSourceInput(SourceInput videoSourceInput);

		Future<TLocalMedia> Start();

		Future<TLocalMedia> Stop();

		event Action0 OnAudioMuted;

		event Action0 OnVideoMuted;

		event Action0 OnAudioUnmuted;

		event Action0 OnVideoUnmuted;

		event Action0 OnAudioStarted;

		event Action0 OnVideoStarted;

		event Action0 OnAudioStopped;

		event Action0 OnVideoStopped;


		/// <summary>
		/// AudioEncoding is read-only while AudioEncodings is settable; video has the same pairing.
		/// </summary>
		AudioEncodingConfig AudioEncoding { get; }

		AudioEncodingConfig[] AudioEncodings { get; set; }

		VideoEncodingConfig VideoEncoding { get; }

		VideoEncodingConfig[] VideoEncodings { get; set; }

		/// <summary>
		/// Audio and video simulcast each have a disable flag, an encoding count and a preferred
		/// bitrate; video adds bits per pixel and a degradation preference.
		/// </summary>
		bool AudioSimulcastDisabled { get; set; }

		int AudioSimulcastEncodingCount { get; set; }

		int AudioSimulcastPreferredBitrate { get; set; }

		bool VideoSimulcastDisabled { get; set; }

		int VideoSimulcastEncodingCount { get; set; }

		int VideoSimulcastPreferredBitrate { get; set; }

		double VideoSimulcastBitsPerPixel { get; set; }

		VideoDegradationPreference VideoSimulcastDegradationPreference { get; set; }

	}
}
