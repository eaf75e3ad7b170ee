/*
 * Collects the state transitions and diagnostics for one client so the ledger can serialize them.
 * Transitions are read as a fresh array copy on every access, while diagnostics only appear in the
 * Diagnostics property after CompleteDiagnostics copies them there.
 */
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    internal class ClientStateJson
    {
        private readonly List<ClientStateTransition> _stateTransitions;
        private readonly List<string> _diagnostics;

        public ClientStateJson()
        {
            _stateTransitions = new List<ClientStateTransition>();
            _diagnostics = new List<string>();
        }

        public string ClientId { get; set; }

        public string ExternalId { get; set; }

        public string[] Diagnostics { get; set; }

        public ClientStateTransition[] StateTransitions
        {
            get => _stateTransitions.ToArray();
        }

        public void AddStateTransition(ClientStateTransition transition)
        {
            _stateTransitions.Add(transition);
        }

        public void AddDiagnostic(string diagnostic)
        {
            _diagnostics.Add(diagnostic);
        }

        /// <summary>
        /// Diagnostics added after this call stay out of the Diagnostics property until it is
        /// called again.
        /// </summary>
        public void CompleteDiagnostics()
        {
            Diagnostics = _diagnostics.ToArray();
        }
    }
}
