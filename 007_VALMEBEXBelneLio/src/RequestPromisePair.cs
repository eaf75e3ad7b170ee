/*
 * Generic pairing of a request with the promise to be completed for it; both properties can be
 * reassigned after construction.
 */
namespace VALMEBEX.BelneLio
{
    internal class RequestPromisePair<T>
    {
        public RequestPromisePair(T request, Promise<object> fulfillmentPromise)
        {
            Request = request;
            FulfillmentPromise = fulfillmentPromise;
        }

        public T Request { get; set; }
        public Promise<object> FulfillmentPromise { get; set; }
    }
}
