using VALMEBEX.BelneLio.Stun;
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Ice
{
    /// <summary>
    /// Keeps each caller's pending transactions in two sets of indexes. Scheduled items are the
    /// ones the scheduler runs; bare SendMessageArgs are transactions added without a scheduled
    /// item. Each set is indexed by transaction key and by caller hash, and all of them are guarded
    /// by _Lock.
    /// </summary>
    internal class TransactionManager
    {
        private readonly IScheduler _Scheduler;
        private readonly Object _Lock;
        private readonly Dictionary<String, ScheduledItem> _ScheduledItemsByTransactionKey = new Dictionary<String, ScheduledItem>();
        private readonly Dictionary<String, List<ScheduledItem>> _ScheduledItemsByCallerHash = new Dictionary<String, List<ScheduledItem>>();
        private readonly Dictionary<String, SendMessageArgs> _SendMessageArgsByTransactionKey = new Dictionary<String, SendMessageArgs>();
        private readonly Dictionary<String, List<SendMessageArgs>> _SendMessageArgsByCallerHash = new Dictionary<String, List<SendMessageArgs>>();

        private static readonly ILog _Log = Log.GetLogger(typeof(TransactionManager));
        /// <summary>
        /// The weight given to the previous smoothed RTT. The new sample gets 1 minus this weight.
        /// </summary>
        private static float _RttSmoothingFactor = 0.8f;

        public TransactionManager(Object lockObject, IScheduler scheduler)
        {
            // The lock object comes from the owner, so these maps change under the same lock as
            // the owner's own state.
            _Lock = lockObject;
            _Scheduler = scheduler;
        }

        public void Start()
        {
            _Scheduler.Start();
        }

        /// <summary>
        /// Removes the transaction with the given transaction Id.
        /// </summary>
        /// <param name="transactionId"></param>
        /// <param name="caller">The caller hash of the message to remove.</param>
        public void Remove(String transactionId, String caller)
        {
            lock (_Lock)
            {
                List <ScheduledItem> scheduledItemsList = null;
                List<SendMessageArgs> sendMessageArgsList = null;

                if (_ScheduledItemsByCallerHash.TryGetValue(caller, out scheduledItemsList))
                {
                    if (scheduledItemsList != null)
                    {
                        // find the item
                        ScheduledItem item = null;

                        // The item is looked up by key rather than by caller. List.Remove simply
                        // returns false if that item is not in this caller's list.
                        if (_ScheduledItemsByTransactionKey.TryGetValue(transactionId, out item))
                        {
                            scheduledItemsList.Remove(item);
                            _Scheduler.Remove(item);
                        }

                        // Empty lists are dropped so that HasActiveTransactions and
                        // ScheduledItemsForCaller report nothing for this caller.
                        if (scheduledItemsList.Count < 1)
                        {
                            _ScheduledItemsByCallerHash.Remove(caller);
                        }
                    }
                    else
                    {
                        _ScheduledItemsByCallerHash.Remove(caller);
                    }
                }

                if (_SendMessageArgsByCallerHash.TryGetValue(caller, out sendMessageArgsList))
                {
                    if (sendMessageArgsList != null)
                    {
                        // find the item
                        SendMessageArgs item = null;

                        if (_SendMessageArgsByTransactionKey.TryGetValue(transactionId, out item))
                        {
                            sendMessageArgsList.Remove(item);
                        }

                        if (sendMessageArgsList.Count < 1)
                        {
                            _SendMessageArgsByCallerHash.Remove(caller);
                        }
                    }
                    else
                    {
                        _SendMessageArgsByCallerHash.Remove(caller);
                    }
                }

                // The key maps are cleared last because the caller-list cleanup above looks items
                // up through them. They are cleared even when the caller has no list.
                _ScheduledItemsByTransactionKey.Remove(transactionId);
                _SendMessageArgsByTransactionKey.Remove(transactionId);
            }
        }

        /// <summary>
        /// Removes the transaction.
        /// Note: Use this version of 'Remove' in response to a request timing out,
        /// so we don't attempt to remove by dead item Id on _ScheduledItemsByCallerHash.
        /// </summary>
        /// <param name="item"></param>
        /// <param name="caller">The caller hash of the message to remove.</param>
        public void Remove(ScheduledItem item, String caller)
        {
            // A null item, caller, state, message or transaction id does nothing.
            if (item != null && caller != null)
            {
                SendMessageArgs sendMessageArgs = (SendMessageArgs)item.State;
                Stun.Message message = sendMessageArgs == null ? null : sendMessageArgs.Message;
                DataBuffer transactionId = message == null ? null : message.TransactionId;

                if (transactionId != null)
                {
                    // This must use the same Base64 encoding as AddTransaction, or the key will
                    // not match.
                    String transactionKey = Base64.EncodeBuffer(transactionId);
                    Remove(transactionKey, caller);
                }
            }
        }

        /// <summary>
        /// Attempts to notify the calling agent that a response has been received for an associated request.
        /// </summary>
        /// <param name="key">The transaction key for the transaction.</param>
        /// <param name="successArgs">The success args to pass with the response. This object will be mutated and used in the callback.</param>
        /// <returns>True if the response was processed, false otherwise.</returns>
        public Boolean TryTriggerOnResponse(String key, SendRequestSuccessArgs successArgs)
        {
            ScheduledItem item = null;
            SendMessageArgs sendMessageArgs = null;

            // Only the lookup happens under the lock. The callback below runs without holding
            // _Lock.
            lock (_Lock)
            {
                // A scheduled item's state takes precedence. The bare args map is the fallback,
                // and in that case item stays null and so does successArgs.Item.
                _ScheduledItemsByTransactionKey.TryGetValue(key, out item);

                if (item != null)
                {
                    sendMessageArgs = (SendMessageArgs)item.State;
                }

                if (sendMessageArgs == null)
                {
                    _SendMessageArgsByTransactionKey.TryGetValue(key, out sendMessageArgs);
                }
            }

            if (sendMessageArgs == null)
            {
                return false;
            }

            Action1<SendRequestSuccessArgs> cb = sendMessageArgs.OnResponse;
            if (cb != null)
            {
                successArgs.Item = item;
                successArgs.RequestDispatchTimestamp = sendMessageArgs.DispatchTimestamp;
                cb(successArgs);
            }

            // This returns true whenever the transaction is known, even if it has no OnResponse
            // callback.
            return true;
        }

        /// <summary>
        /// Removes all active transactions for a given caller.
        /// </summary>
        /// <param name="caller">The caller hash of the messages to remove.</param>
        public void Remove(String caller)
        {
            List<ScheduledItem> scheduledItemsList = null;
            List<SendMessageArgs> sendMessageArgsList = null;

            lock (_Lock)
            {
                if (_ScheduledItemsByCallerHash.TryGetValue(caller, out scheduledItemsList) && scheduledItemsList != null)
                {
                    foreach (ScheduledItem item in scheduledItemsList)
                    {
                        _Scheduler.Remove(item);
                        // Precondition: every scheduled item's State is a SendMessageArgs with a
                        // non-null Message.
                        String itemKey = Base64.EncodeBuffer(((SendMessageArgs)item.State).Message.TransactionId);
                        _ScheduledItemsByTransactionKey.Remove(itemKey);
                    }
                }

                // The list is cleared only after the foreach, because changing it during
                // enumeration would throw.
                if (scheduledItemsList != null)
                {
                    scheduledItemsList.Clear();
                }

                if (_SendMessageArgsByCallerHash.TryGetValue(caller, out sendMessageArgsList))
                {
                    // clean up all of the transaction objects associated with the calling agent
                    if (sendMessageArgsList != null)
                    {
                        foreach (SendMessageArgs args in sendMessageArgsList)
                        {
                            String key = Base64.EncodeBuffer(args.Message.TransactionId);
                            _SendMessageArgsByTransactionKey.Remove(key);
                        }
                    }

                    sendMessageArgsList.Clear();
                }

                // The caller entries are removed whether or not lists were found.
                _ScheduledItemsByCallerHash.Remove(caller);
                _SendMessageArgsByCallerHash.Remove(caller);
            }
        }

        /// <summary>
        /// Determines if the transaction queue contains active messages incoming or outgoing.
        /// This is used to determine if the queue should linger or if it's okay to dispose it.
        /// </summary>
        /// <param name="caller">The caller hash of the current queue.</param>
        /// <returns>True if there are still active transactions, false otherwise.</returns>
        public Boolean HasActiveTransactions(String caller)
        {
            lock (_Lock)
            {
                List<ScheduledItem> scheduledItemsList = null;

                // This is true while either kind of transaction is still pending for the caller.
                if (_ScheduledItemsByCallerHash.TryGetValue(caller, out scheduledItemsList) && scheduledItemsList.Count > 0)
                {
                    return true;
                }

                List<SendMessageArgs> sendMessageArgsList = null;

                if (_SendMessageArgsByCallerHash.TryGetValue(caller, out sendMessageArgsList) && sendMessageArgsList.Count > 0)
                {
                    return true;
                }

                return false;
            }
        }

        /// <summary>
        /// Retrieves the scheduled transactions for a given caller.
        /// </summary>
        /// <param name="caller">The caller hash.</param>
        /// <returns></returns>
        public ScheduledItem[] ScheduledItemsForCaller(String caller)
        {
            lock (_Lock)
            {
                List<ScheduledItem> scheduledItemsList = null;
                _ScheduledItemsByCallerHash.TryGetValue(caller, out scheduledItemsList);

                // This returns a copy made under the lock, and null rather than an empty array
                // when there is nothing.
                if (scheduledItemsList != null && scheduledItemsList.Count > 0)
                {
                    return scheduledItemsList.ToArray();
                }
            }

            return null;
        }

        /// <summary>
        /// Retrieves message args for non-reliable connections.
        /// </summary>
        /// <param name="caller">The caller hash of the request.</param>
        /// <returns></returns>
        public SendMessageArgs[] SendMessageArgsForCaller(String caller)
        {
            lock (_Lock)
            {
                List<SendMessageArgs> sendMessageArgsList = null;

                // Unlike ScheduledItemsForCaller, an existing empty list yields an empty array.
                // Null is returned only when the caller is unknown.
                if (_SendMessageArgsByCallerHash.TryGetValue(caller, out sendMessageArgsList) && sendMessageArgsList != null)
                {
                    return sendMessageArgsList.ToArray();
                }
            }

            return null;
        }

        ////////////////
        /// Internal ///
        ////////////////
        
        /// <summary>
        /// Adds a transaction to the list of transactions for the current configuration
        /// given a user-provided transaction key.
        /// </summary>
        /// <param name="args">The arguments passed to the send message call from the agent.</param>
        /// <param name="caller">The caller hash of the transaction.</param>
        /// <param name="transactionKey">The transaction key from the caller.</param>
        /// <returns>The transaction key.</returns>
        internal String AddTransaction(SendMessageArgs args, String caller, String transactionKey)
        {
            List<SendMessageArgs> SendMessageArgsList = null;

            lock (_Lock)
            {
                if (_SendMessageArgsByCallerHash.TryGetValue(caller, out SendMessageArgsList))
                {
                    SendMessageArgsList.Add(args);
                }
                else
                {
                    _SendMessageArgsByCallerHash[caller] = new List<SendMessageArgs>
                    {
                        args
                    };
                }

                // A repeated key overwrites the key entry, but the caller list keeps both args
                // objects.
                _SendMessageArgsByTransactionKey[transactionKey] = args;
            }

            return transactionKey;
        }

        /// <summary>
        /// Adds a transaction to the list of transactions for the current configuration.
        /// </summary>
        /// <param name="item">The scheduled item represented by the transaction.</param>
        /// <param name="caller">The caller hash of the transaction.</param>
        /// <returns>The transaction key.</returns>
        internal String AddTransaction(ScheduledItem item, String caller)
        {
            // Precondition: item.State is a SendMessageArgs with a Message.
            String transactionKey = Base64.EncodeBuffer(((SendMessageArgs)item.State).Message.TransactionId);
            List<ScheduledItem> queuedItems = null;

            lock (_Lock)
            {
                if (_ScheduledItemsByCallerHash.TryGetValue(caller, out queuedItems))
                {
                    queuedItems.Add(item);
                }
                else
                {
                    _ScheduledItemsByCallerHash[caller] = new List<ScheduledItem>
                    {
                        item
                    };
                }

                // The item is registered in the maps before the scheduler is given it below. That
                // way a response or a timeout on its first run can already find it.
                _ScheduledItemsByTransactionKey[transactionKey] = item;
            }

            // schedule it
            _Scheduler.Add(item);
            return transactionKey;
        }

        /// <summary>
        /// Calculates the smoothed rtt using the current instantaneousRtt and the last smoothedRtt.
        /// </summary>
        /// <param name="instantaneousRtt">The current rtt of the connection.</param>
        /// <param name="currentSmoothedRtt">The previous smoothed rtt of the connection.</param>
        /// <returns></returns>
        internal static int CalculateSmoothedRtt(int instantaneousRtt, int currentSmoothedRtt)
        {
            // -1 means there is no previous smoothed value. The first sample then passes through
            // as roughly itself.
            if (currentSmoothedRtt == -1)
            {
                currentSmoothedRtt = instantaneousRtt;
            }
            // Example: a previous value of 100 and a sample of 200 give 100*0.8 + 200*0.2, about
            // 120. The int cast truncates toward zero.
            return (int)(currentSmoothedRtt * _RttSmoothingFactor + instantaneousRtt * (1 - _RttSmoothingFactor));
        }

        /// <summary>
        /// Calculates the instantaneous rtt of a connection.
        /// </summary>
        /// <param name="fireAndForget">Indicates if the transaction is a fire-and-forget transaction or if it is reliable.</param>
        /// <param name="args">The response args from <see cref="SendRequestSuccessArgs"/>.</param>
        /// <param name="useRequestVersions">Indicates if separate state should be kept for each request (only available on TCP).</param>
        /// <param name="currentTime">The current timestamp.</param>
        /// <returns></returns>
        internal static int CalculateInstantaneousRtt(Boolean fireAndForget, SendRequestSuccessArgs args, Boolean useRequestVersions, long currentTime)
        {
            if (fireAndForget)
            {
                return CalculateInstantaneousRttFireAndForgetTransactions(args, currentTime);
            }

            return CalculateInstantaneousRttReliableTransactions(args, useRequestVersions, currentTime);
        }

        private static int CalculateInstantaneousRttReliableTransactions(SendRequestSuccessArgs args, Boolean useRequestVersions, long currentTime)
        {
            ScheduledItem item = args.Item;
            TransactionTransmitCounterAttribute counter = args.Response.GetTransactionTransmitCounter();
            long departureTime = ScheduledItem.Unset;
            Boolean validDepartureTime = false;

            // With request versions, the response's transmit counter selects the invocation time
            // of the attempt it answers, so earlier retransmissions do not inflate the RTT. If
            // useRequestVersions is set but the counter is missing, neither branch runs and -1 is
            // returned without logging.
            if (counter != null && useRequestVersions)
            {
                int numReq = counter.NumRequests;

                // Per-attempt times exist only when the item records detailed invocation times.
                // Otherwise no sample is produced.
                if (item.RecordDetailedInvocationTimes)
                {
                    try
                    {
                        departureTime = item.GetInvocationTime(numReq);
                    }
                    catch (Exception ex)
                    {
                        // A failed lookup is logged and treated as an unset departure time.
                        _Log.Error(String.Format("Could not obtain transaction execution time for scheduled item {0} attempt {1}:  {2}.", item.Id, numReq.ToString(), ex.ToString()));
                        departureTime = ScheduledItem.Unset;
                    }

                    if (departureTime != ScheduledItem.Unset)
                    {
                        validDepartureTime = true;
                    }
                }
            }
            else if (!useRequestVersions)
            {
                // Without request versions, the most recent invocation is taken as the departure
                // time.
                validDepartureTime = true;
                departureTime = item.LastInvocationTime;
            }

            if (validDepartureTime)
            {
                // calculate the round trip time
                if (departureTime != ScheduledItem.Unset)
                {
                    long ret = currentTime - departureTime;

                    // A zero or negative elapsed time gives no sample here. The fire-and-forget
                    // path accepts zero.
                    if (ret > 0)
                    {
                        return (int)ret;
                    }
                }
                else
                {
                    _Log.Error("ICE Transaction Manager: departure time is not set for a ScheduledItem. Cannot calculate round trip time for a candidate pair.");
                }
            }

            // -1 means no RTT sample could be taken.
            return -1;
        }

        private static int CalculateInstantaneousRttFireAndForgetTransactions(SendRequestSuccessArgs args, long currentTime)
        {
            long departureTime = args.RequestDispatchTimestamp;

            // A dispatch timestamp of zero or less counts as unset.
            if (departureTime > 0)
            {
                long instaneousRtt = currentTime - departureTime;

                if (instaneousRtt >= 0)
                {
                    return (int)instaneousRtt;
                }
                else
                {
                    _Log.Error("ICE Transaction Manager: invalid round trip time. Cannot calculate round trip time for a candidate pair.");
                }
            }
            else
            {
                _Log.Error("ICE Transaction Manager: departure time is not set for SendMessageArgs. Cannot calculate round trip time for a candidate pair.");
            }

            return -1;
        }
    }
}
