/*
 * Consumer side of a typed pipeline link: an input takes frames from one or more upstream outputs
 * it can add and remove singly, by array or all at once. The six type parameters must agree across
 * IInput and IOutput, so a link can only join elements with matching frame, buffer, collection and
 * format types.
 */
namespace VALMEBEX.BelneLio {

	/// <summary>
	/// TIOutput and TIInput point back at each other through IOutput and IInput, and TFrame,
	/// TBuffer, TBufferCollection and TFormat are constrained to the matching Media base types.
	/// </summary>
	public interface IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> : IElement where TIOutput : IOutput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> where TIInput : IInput<TIOutput, TIInput, TFrame, TBuffer, TBufferCollection, TFormat> where TFrame : MediaFrame<TBuffer, TBufferCollection, TFormat, TFrame> where TBuffer : MediaBuffer<TFormat, TBuffer> where TBufferCollection : MediaBufferCollection<TBuffer, TBufferCollection, TFormat> where TFormat : MediaFormat<TFormat> {

		TFormat InputFormat { get; }

		/// <summary>
		/// Input gives a single upstream output, and Inputs gives the whole set.
		/// </summary>
		TIOutput Input { get; }

		TIOutput[] Inputs { get; }

		void AddInput(TIOutput input);

		void AddInputs(TIOutput[] inputs);

		/// <summary>
		/// Removing one input returns a bool, while the array and all-inputs removals return
		/// nothing.
		/// </summary>
		bool RemoveInput(TIOutput input);

		void RemoveInputs(TIOutput[] inputs);

		void RemoveInputs();

		string PipelineJsonFromInput { get; }

	}
}
