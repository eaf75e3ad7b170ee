/*
 * Shared media contract for local and remote media: audio and video tracks, audio level reporting,
 * video size events, gain, volume and mute controls, frame grabbing and destruction.
 * System.Drawing supplies the Size type used for video dimensions.
 */
using System.Drawing;

namespace VALMEBEX.BelneLio {
	public interface IMedia<TIAudioTrack, TIVideoTrack> where TIAudioTrack : IAudioTrack where TIVideoTrack : IVideoTrack {

		string Id { get; set; }

		/// <summary>
		/// The singular track properties sit beside array forms that hold every track of that kind.
		/// </summary>
		TIAudioTrack AudioTrack { get; }

		TIAudioTrack[] AudioTracks { get; }

		TIVideoTrack VideoTrack { get; }

		TIVideoTrack[] VideoTracks { get; }

		event Action1<double> OnAudioLevel;

		int AudioLevelInterval { get; set; }

		event Action1<Size> OnVideoSize;

		event Action1<Size> OnVideoSizeChange;

		double AudioGain { get; set; }

		double AudioVolume { get; set; }

		bool AudioMuted { get; set; }

		bool VideoMuted { get; set; }

		Size VideoSize { get; }

		/// <summary>
		/// Grabbing a frame is asynchronous, and the Future yields a VideoBuffer.
		/// </summary>
		Future<VideoBuffer> GrabVideoFrame();

		void Destroy();

		event Action0 OnAudioDestroyed;

		event Action0 OnVideoDestroyed;
	}
}
