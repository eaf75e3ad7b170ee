/*
 * Pairs a requested connection config with the promise handed back when that request is
 * dispatched.
 */
namespace VALMEBEX.BelneLio
{
    internal class RenegotiateRequest
    {
        public ConnectionConfig RequestedConfig
        {
            get;
            set;
        }

        public Promise<object> FulfillmentPromise
        {
            get;
            set;
        }
    }
}
