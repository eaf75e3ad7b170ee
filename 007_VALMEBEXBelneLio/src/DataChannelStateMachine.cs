/*
 * Defines data channel state transitions: New leads to Connecting and then Connected, Failed and
 * Closing can be reached from each of those, and Closing ends in Closed or Failed. There is no
 * Failing step, so a failure goes straight to Failed, and the table lists nothing out of Closed or
 * Failed.
 */
namespace VALMEBEX.BelneLio {

    public class DataChannelStateMachine : StateMachine<DataChannelState> {

        public DataChannelStateMachine()
            : base(DataChannelState.New) {

            AddTransition(DataChannelState.New, DataChannelState.Connecting);
            AddTransition(DataChannelState.New, DataChannelState.Failed);
            AddTransition(DataChannelState.New, DataChannelState.Closing);

            AddTransition(DataChannelState.Connecting, DataChannelState.Connected);
            AddTransition(DataChannelState.Connecting, DataChannelState.Failed);
            AddTransition(DataChannelState.Connecting, DataChannelState.Closing);

            AddTransition(DataChannelState.Connected, DataChannelState.Failed);
            AddTransition(DataChannelState.Connected, DataChannelState.Closing);

            AddTransition(DataChannelState.Closing, DataChannelState.Failed);
            AddTransition(DataChannelState.Closing, DataChannelState.Closed);
        }

        protected override int StateToValue(DataChannelState state) {
            return (int)state;
        }

        protected override DataChannelState ValueToState(int value) {
            return (DataChannelState)value;
        }

    }

}
