/*
 * Remote media contract that adds audio and video sink output selection to IMedia, mirroring
 * ILocalMedia's source inputs; listing and changing both return Futures.
 */
namespace VALMEBEX.BelneLio {

	public interface IRemoteMedia<TIAudioTrack, TIVideoTrack> : IMedia<TIAudioTrack, TIVideoTrack> where TIAudioTrack : IAudioTrack where TIVideoTrack : IVideoTrack {

		Future<SinkOutput[]> GetAudioSinkOutputs();

		Future<SinkOutput[]> GetVideoSinkOutputs();

		SinkOutput AudioSinkOutput { get; set; }

		SinkOutput VideoSinkOutput { get; set; }

		Future<object> ChangeAudioSinkOutput(SinkOutput audioSinkOutput);

		Future<object> ChangeVideoSinkOutput(SinkOutput videoSinkOutput);

	}
}
