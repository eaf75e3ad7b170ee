/*
 * Producer side of a typed pipeline link, the mirror of IInput: an output sends frames to one or
 * more downstream inputs that can be added and removed singly, by array or all at once. The same
 * six type parameters must agree on both sides.
 */
namespace VALMEBEX.BelneLio {

	public interface IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> : IElement where TIOutput : IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> where TIInput : IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame> where TBuffer : MediaBuffer<TFormat, TBuffer> where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat> where TFormat : MediaFormat<TFormat> {

		TFormat OutputFormat { get; }

		/// <summary>
		/// Output gives a single downstream input, and Outputs gives the whole set.
		/// </summary>
		TIInput Output { get; }

		TIInput[] Outputs { get; }

		void AddOutput(TIInput output);

		void AddOutputs(TIInput[] outputs);

		/// <summary>
		/// Removing one output returns a bool, while the array and all-outputs removals return
		/// nothing.
		/// </summary>
		bool RemoveOutput(TIInput output);

		void RemoveOutputs(TIInput[] outputs);

		void RemoveOutputs();

		string PipelineJsonFromOutput { get; }

	}
}
