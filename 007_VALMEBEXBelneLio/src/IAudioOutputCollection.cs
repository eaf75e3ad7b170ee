/*
 * Specializes the generic media output collection to audio types, with one IAudioInput given at
 * construction.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {

	public class IAudioOutputCollection : IMediaOutputCollection<IAudioOutput, IAudioInput, AudioFrame, AudioBuffer, AudioBufferCollection, AudioFormat, IAudioOutputCollection> {

		public IAudioOutputCollection(IAudioInput input)
			: base(input) {
		}

		protected override IAudioOutput[] ArrayFromList(List<IAudioOutput> list) {
			return list.ToArray();
		}

		protected override IAudioOutputCollection CreateCollection() {
			// The new collection is built around this collection's same Input.
			return new IAudioOutputCollection(Input);
		}
	}
}
