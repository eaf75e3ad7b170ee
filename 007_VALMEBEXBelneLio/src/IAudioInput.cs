/*
 * Consumer of audio frames in a media pipeline: binds the generic input contracts to the audio
 * frame, buffer and format types, and adds a config and a gain setting.
 */
namespace VALMEBEX.BelneLio {

	public interface IAudioInput : IMediaInput<IAudioOutput, IAudioInput, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>, IInput<IAudioOutput, IAudioInput, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat>, IElement, IMediaElement, IAudioElement {

		AudioConfig Config { get; }

		double Gain { get; set; }

	}
}
