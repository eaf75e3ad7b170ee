/*
 * Collects one connection's state transitions and diagnostics for the ledger's JSON report.
 * Transitions go into a private list, and each read of StateTransitions returns a fresh array
 * copy. Diagnostics are collected separately and appear in Diagnostics only once
 * CompleteDiagnostics copies them, so that call must follow the last AddDiagnostic.
 */
namespace VALMEBEX.BelneLio
{
    using System.Collections.Generic;
    using System.Linq;

    internal class ConnectionStateJson
    {
        private readonly List<StateTransition> _stateTransitions;

        private readonly List<string> _diagnostics;

        public string ConnectionId { get; set; }

        public string ClientId { get; set; }

        public string[] Diagnostics { get; set; }

        public StateTransition[] StateTransitions { get => _stateTransitions.ToArray(); }

        public ConnectionStateJson()
        {
            _stateTransitions = new List<StateTransition>();
            _diagnostics = new List<string>();
        }

        public void AddStateTransition(StateTransition transition)
        {
            _stateTransitions.Add(transition);
        }

        public void AddDiagnostic(string diagnostic)
        {
            _diagnostics.Add(diagnostic);
        }

        public void CompleteDiagnostics()
        {
            Diagnostics = _diagnostics.ToArray();
        }
    }
}
