/*
 * Defines the client's allowed state changes, starting from New, and a record type that pairs a
 * state with its readable name and the times it was captured.
 */
namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The state machine for a client.
    /// </summary>
    public class ClientStateMachine : StateMachine<ClientState>
    {
        public ClientStateMachine()
            : base(ClientState.New)
        {
            // The cycle runs New, Registering, Registered, Unregistering, Unregistered, and from
            // Unregistered back to Registering, so a client can register again; none of these
            // transitions lead back to New.
            this.AddTransition(ClientState.New, ClientState.Registering);
            this.AddTransition(ClientState.Registering, ClientState.Registered);
            // Registering can also end in Unregistered directly, without passing through
            // Registered.
            this.AddTransition(ClientState.Registering, ClientState.Unregistered);
            this.AddTransition(ClientState.Registered, ClientState.Unregistering);
            this.AddTransition(ClientState.Unregistering, ClientState.Unregistered);
            this.AddTransition(ClientState.Unregistered, ClientState.Registering);
        }

        /// <summary>
        /// The base class works with the enum's integer value, and ValueToState casts it back with
        /// no range check.
        /// </summary>
        protected override int StateToValue(ClientState state)
        {
            return (int)state;
        }

        protected override ClientState ValueToState(int value)
        {
            return (ClientState)value;
        }
    }

    /// <summary>
    /// A record of a state entered by a client.
    /// </summary>
    public class ClientStateRecord
    {
        public ClientState State { get; set; }

        public string ClientStateString
        {
            get
            {
                if (State == ClientState.New)
                {
                    return "New";
                }

                if (State == ClientState.Registering)
                {
                    return "Registering";
                }

                if (State == ClientState.Registered)
                {
                    return "Registered";
                }

                if (State == ClientState.Unregistering)
                {
                    return "Unregistering";
                }

                if (State == ClientState.Unregistered)
                {
                    return "Unregistered";
                }

                // Any value outside the five named states, such as an arbitrary int cast back by
                // ValueToState, reports Unknown.
                return "Unknown";
            }
        }
        public System.DateTime DateTime { get; set; }
        public long TimeStamp { get; set; }
    }
}
