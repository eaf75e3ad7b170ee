/*
 * Queues renegotiation requests and releases them one at a time. A request is dispatched through
 * OnReadyToRenegotiate when the supplied callback allows it and no renegotiation is in progress.
 * Dispatch is retried when a request is pushed, when the internal connection becomes connected,
 * when its signalling state becomes stable, and when MarkRenegotiationComplete clears the
 * in-progress flag. All of this runs under the lock shared with the caller.
 */
namespace VALMEBEX.BelneLio
{
    internal class RenegotiationManager
    {
        public event Action2<Promise<object>, ConnectionConfig> OnReadyToRenegotiate;

        private readonly ManagedConcurrentQueue<RenegotiateRequest> _cachedRequests = new ManagedConcurrentQueue<RenegotiateRequest>();
        internal int CachedRequestsCount => _cachedRequests.Count;

        private readonly object _lock;

        /// <summary>
        /// Set when a request is dispatched and cleared only by MarkRenegotiationComplete; while it
        /// is set, queued requests wait.
        /// </summary>
        private volatile bool _renegotiating = false;
        private Connection _internalConnection;
        private Function0<bool> CanRenegotiate;

        public RenegotiationManager(object sharedLock, Connection internalConnection, Function0<bool> CanRenegotiatie)
        {
            _lock = sharedLock;
            _internalConnection = internalConnection;
            // Both subscriptions are removed again in Destroy.
            _internalConnection.OnSignallingStateChange += ProcessSignallingStateChanged;
            _internalConnection.OnStateChange += ProcessConnectionStateChanged;

            this.CanRenegotiate = CanRenegotiatie;
        }

        private void ProcessConnectionStateChanged(Connection connection)
        {
            if(connection.State == ConnectionState.Connected)
            {
                lock (_lock)
                {
                    TryPoppingCachedRequest();
                }
            }
        }

        private void ProcessSignallingStateChanged(Connection connection)
        {
            if (connection.SignallingState == SignallingState.Stable)
            {
                lock (_lock)
                {
                    TryPoppingCachedRequest();
                }
            }
        }

        public void MarkRenegotiationComplete()
        {
            lock (_lock)
            {
                _renegotiating = false;
                TryPoppingCachedRequest();
            }
        }

        public void Push(Promise<object> promise, ConnectionConfig config)
        {
            lock (_lock)
            {
                _cachedRequests.Enqueue(new RenegotiateRequest{ FulfillmentPromise = promise, RequestedConfig = config});
                TryPoppingCachedRequest();
            }
        }

        public void Destroy()
        {
            _internalConnection.OnSignallingStateChange -= ProcessSignallingStateChanged;
            _internalConnection.OnStateChange -= ProcessConnectionStateChanged;
            RenegotiateRequest request;

            lock (_lock)
            {
                // Clearing the callback makes every later dispatch attempt do nothing. Each queued
                // promise is then rejected with null instead of being left pending.
                _internalConnection = null;
                CanRenegotiate = null;
                while(_cachedRequests.TryDequeue(out request))
                {
                    request.FulfillmentPromise.Reject(null);
                }
            }

        }

        private void TryPoppingCachedRequest()
        {
            // A request is dequeued only when the callback exists, the callback returns true and
            // no renegotiation is in progress. For example, with a handler attached, two pushes in
            // a row dispatch the first and leave the second queued until
            // MarkRenegotiationComplete.
            if(CanRenegotiate != null && CanRenegotiate() && false == _renegotiating)
            {
                if (_cachedRequests.TryDequeue(out RenegotiateRequest request))
                {
                    var onReadyToNegotiate = OnReadyToRenegotiate;
                    if (onReadyToNegotiate != null)
                    {
                        // The flag is set before the handler runs, so a Push made from inside the
                        // handler is queued instead of being dispatched.
                        _renegotiating = true;
                        onReadyToNegotiate(request.FulfillmentPromise, request.RequestedConfig);
                    }
                }
            }
        }
    }
}
