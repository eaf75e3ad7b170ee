/*
 * Implements the client lifecycle callbacks as no-ops, so a client registering or leaving triggers
 * no extra work here.
 */
using System.Numerics;

namespace VALMEBEX.BelneLio
{
    internal class ClientLifecycleObserver : ClientLifecycleObserverBase
    {
        #region ClientLifecycleObserverBase Implementation

        public override void OnRegister(Client client)
        {
        }

        public override void OnLeave(Client client)
        {
        }

        #endregion
    }
}
