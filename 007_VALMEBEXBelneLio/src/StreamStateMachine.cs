/*
 * Defines stream state transitions with the same table as ConnectionStateMachine. New,
 * Initializing, Connecting and Connected follow in order, each able to go to Failing or Closing.
 * Closing ends in Closed or Failing, and Failing ends in Failed.
 */
namespace VALMEBEX.BelneLio {

    public class StreamStateMachine : StateMachine<StreamState> {

        public StreamStateMachine()
                : base(StreamState.New) {
            
            AddTransition(StreamState.New, StreamState.Initializing);
            AddTransition(StreamState.New, StreamState.Failing);
            AddTransition(StreamState.New, StreamState.Closing);

            AddTransition(StreamState.Initializing, StreamState.Connecting);            
            AddTransition(StreamState.Initializing, StreamState.Failing);
            AddTransition(StreamState.Initializing, StreamState.Closing);

            AddTransition(StreamState.Connecting, StreamState.Connected);
            AddTransition(StreamState.Connecting, StreamState.Failing);
            AddTransition(StreamState.Connecting, StreamState.Closing);

            AddTransition(StreamState.Connected, StreamState.Failing);
            AddTransition(StreamState.Connected, StreamState.Closing);

            AddTransition(StreamState.Closing, StreamState.Failing);
            AddTransition(StreamState.Closing, StreamState.Closed);

            AddTransition(StreamState.Failing, StreamState.Failed);
        }

        /// <summary>
        /// States map to integers by a plain enum cast, so ValueToState must stay its exact inverse
        /// and stored values follow the StreamState numbering.
        /// </summary>
        protected override int StateToValue(StreamState state) {
            return (int)state;
        }

        protected override StreamState ValueToState(int value) {
            return (StreamState)value;
        }
    }
}
