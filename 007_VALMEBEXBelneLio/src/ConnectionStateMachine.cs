/*
 * Defines the allowed connection state transitions. New moves through Initializing and Connecting
 * to Connected, and any of those four can go to Failing or Closing. Closing ends in Closed or
 * Failing, Failing ends in Failed, and the table lists no transition out of Closed or Failed.
 */
namespace VALMEBEX.BelneLio {

    public class ConnectionStateMachine : StateMachine<ConnectionState> {

        public ConnectionStateMachine()
            : base(ConnectionState.New) {

            AddTransition(ConnectionState.New, ConnectionState.Initializing);
            AddTransition(ConnectionState.New, ConnectionState.Failing);
            AddTransition(ConnectionState.New, ConnectionState.Closing);

            AddTransition(ConnectionState.Initializing, ConnectionState.Connecting);
            AddTransition(ConnectionState.Initializing, ConnectionState.Failing);
            AddTransition(ConnectionState.Initializing, ConnectionState.Closing);

            AddTransition(ConnectionState.Connecting, ConnectionState.Connected);
            AddTransition(ConnectionState.Connecting, ConnectionState.Failing);
            AddTransition(ConnectionState.Connecting, ConnectionState.Closing);

            AddTransition(ConnectionState.Connected, ConnectionState.Failing);
            AddTransition(ConnectionState.Connected, ConnectionState.Closing);

            AddTransition(ConnectionState.Closing, ConnectionState.Failing);
            AddTransition(ConnectionState.Closing, ConnectionState.Closed);

            AddTransition(ConnectionState.Failing, ConnectionState.Failed);
        }

        /// <summary>
        /// Maps states to integers by a plain enum cast, so stored values follow the
        /// ConnectionState numbering and ValueToState must stay its exact inverse.
        /// </summary>
        protected override int StateToValue(ConnectionState state) {
            return (int)state;
        }

        protected override ConnectionState ValueToState(int value) {
            return (ConnectionState)value;
        }

    }

}
