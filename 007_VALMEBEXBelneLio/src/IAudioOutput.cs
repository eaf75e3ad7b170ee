/*
 * Producer of audio frames in a media pipeline, the counterpart of IAudioInput, with a read-only
 * config and a settable volume.
 */
namespace VALMEBEX.BelneLio {

	public interface IAudioOutput : IMediaOutput<IAudioOutput, IAudioInput, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>, IOutput<IAudioOutput, IAudioInput, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>, IElement, IMediaElement, IAudioElement {

		AudioConfig Config { get; }

		double Volume { get; set; }

	}
}
