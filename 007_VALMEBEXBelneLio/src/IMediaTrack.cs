/*
 * Media track contract: lifecycle events, listing of source inputs and sink outputs, selection by
 * property or asynchronous change, muting and destruction.
 */
namespace VALMEBEX.BelneLio {

	public interface IMediaTrack {

		event Action0 OnMuted;

		event Action0 OnUnmuted;

		event Action0 OnStarted;

		event Action0 OnStopped;

		event Action0 OnDestroyed;

		/// <summary>
		/// Listing is asynchronous, and returned items can be assigned to the properties below or
		/// passed to the Change methods.
		/// </summary>
		Future<SourceInput[]> GetSourceInputs();

		Future<SinkOutput[]> GetSinkOutputs();

		SourceInput SourceInput { get; set; }

		SinkOutput SinkOutput { get; set; }

		/// <summary>
		/// Changing a source or sink returns Future&lt;object&gt;, whereas assigning the property
		/// returns nothing.
		/// </summary>
		Future<object> ChangeSourceInput(SourceInput sourceInput);

		Future<object> ChangeSinkOutput(SinkOutput sinkOutput);

		bool Muted { get; set; }

		bool Destroy();
	}
}
