/*
 * Specializes the generic media input collection to audio types, with one IAudioOutput given at
 * construction.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	public class IAudioInputCollection : IMediaInputCollection<IAudioOutput, IAudioInput, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, IAudioInputCollection> {

		public IAudioInputCollection(IAudioOutput output)
			: base(output) {
		}

		protected override IAudioInput[] ArrayFromList(List<IAudioInput> list) {
			return list.ToArray();
		}

		protected override IAudioInputCollection CreateCollection() {
			// The new collection is built around this collection's same Output.
			return new IAudioInputCollection(Output);
		}
	}
}
