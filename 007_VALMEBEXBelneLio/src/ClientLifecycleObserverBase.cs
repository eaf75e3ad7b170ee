/*
 * Declares the hooks an observer receives when clients register or leave.
 */
namespace VALMEBEX.BelneLio
{
    internal abstract class ClientLifecycleObserverBase
    {
        public abstract void OnRegister(Client client);

        public abstract void OnLeave(Client client);
    }
}
