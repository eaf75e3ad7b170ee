/*
 * Runs queued items one at a time on a worker started through ManagedThread.Dispatch, calling
 * either an action or a function whose future is waited on before the next item starts. Enqueue
 * adds under the _Condition lock, and the first item that finds no worker active sets _Active and
 * starts one. That worker swaps out the whole list as a batch and repeats until it finds the list
 * empty, then clears _Active. _QueueCount counts items not yet started, and WaitForDrain waits on
 * the condition that the worker pulses when its loop ends at zero. After Destroy, new items are
 * refused and items already queued are consumed without a callback.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    public class DispatchQueue<T> : IDispatchQueue<T>
    {
        /// <summary>
        /// Only one of _Action and _Function is set by the public constructors; ProcessItem prefers
        /// _Action when both are non-null.
        /// </summary>
        private Action1<T> _Action;

        private Function1<T, Future<object>> _Function;

        private static readonly ILog _Log = Log.GetLogger(typeof(DispatchQueue<>));

        private readonly ManagedCondition _Condition;

        /// <summary>
        /// Per-item release pool wraps each ProcessItem call, while _ItemsAutoReleasePool wraps
        /// each batch.
        /// </summary>
        private readonly ManagedAutoReleasePool _ItemAutoReleasePool;

        private readonly ManagedAutoReleasePool _ItemsAutoReleasePool;

        private List<T> _Queue;

        private bool _Active;

        private bool _Completed;

        /// <summary>
        /// Decremented when an item starts, not when it finishes, so it reaches zero once the last
        /// item has begun.
        /// </summary>
        private long _QueueCount;

        public long QueueCount {
            get { return _QueueCount; }
        }

        public DispatchQueue(Action1<T> action)
            : this() {

            _Action = action;
        }

        public DispatchQueue(Function1<T, Future<object>> func)
            : this() {

            _Function = func;
        }

        private DispatchQueue()
            : base() {

            _Condition = new ManagedCondition();
            _ItemAutoReleasePool = new ManagedAutoReleasePool();
            _ItemsAutoReleasePool = new ManagedAutoReleasePool();

            _Queue = new List<T>();
        }

        public void WaitForDrain()
        {
            lock (_Condition)
            {
                // Waits only if items remain; the worker calls PulseAll under the same lock once
                // its loop ends with the count at zero.
                if (_QueueCount != 0)
                {
                    _Condition.Halt();
                }
            }
        }

        public void Enqueue(T item) {
            bool written = TryWrite(item);
            if (!written) {
                _Log.Debug("Could not write item to dispatch queue.");
            }
        }

        public void Destroy() {
            _Action = null;
            _Function = null;
            // Clearing the callbacks before setting _Completed means items still queued are
            // dequeued and counted down but not processed.
            lock (_Condition)
            {
                _Completed = true;
            }
        }

        private bool TryWrite(T item)
        {
            bool tryDispatch = false;

            lock (_Condition)
            {
                if (_Completed)
                {
                    return false;
                }

                _Queue.Add(item);
                _QueueCount++;

                // Starts a worker only when none is active; later items are picked up by the
                // running worker's next batch.
                if (!_Active)
                {
                    _Active = true;
                    tryDispatch = true;
                }
            }

            if (tryDispatch)
            {
                // Called outside the lock so that starting the worker does not run while
                // _Condition is held.
                Dispatch();
            }

            return true;
        }

        private void Dispatch()
        {
            ManagedThread.Dispatch(() =>
            {
                // Keeps draining batches until ProcessItems reports an empty queue, which also
                // clears _Active under the lock.
                for (bool processNextItems = true; processNextItems; processNextItems = ProcessItems()) { }

                lock (_Condition)
                {
                    if (_QueueCount == 0)
                    {
                        _Condition.PulseAll();
                    }
                }
            });
        }

        private bool ProcessItems()
        {
            _ItemsAutoReleasePool.LoopBegin();
            try
            {
                // New items added after the swap below go into the fresh list and are handled by
                // the next pass of the loop.
                var currentItems = _Queue;
                lock (_Condition)
                {
                    if (currentItems.Count == 0)
                    {
                        _Active = false;
                        return false;
                    }

                    _Queue = new List<T>();
                }

                foreach (T item in currentItems)
                {
                    ProcessItem(item);
                }
            }
            catch (Exception e)
            {
                // ProcessItem catches its own exceptions, so this one catches failures elsewhere
                // in the batch; the method still returns true and the worker tries the next batch.
                _Log.Error("Unexpected exception encountered while reading dispatch queue channel.", e);
            }
            finally
            {
                _ItemsAutoReleasePool.LoopEnd();
            }

            return true;
        }

        private void ProcessItem(T item)
        {
            _ItemAutoReleasePool.LoopBegin();
            try
            {
                lock (_Condition)
                {
                    // The decrement happens before the callback runs, so a failing item is still
                    // counted as consumed.
                    _QueueCount--;
                }

                // Local copies keep a concurrent Destroy from nulling a callback between the null
                // check and the call.
                var action = _Action;
                var function = _Function;

                if (action != null)
                {
                    action(item);
                }
                else if (function != null)
                {
                    // Blocks the worker until the returned future settles, which holds back every
                    // later item.
                    function(item).WaitForPromise();
                }
            }
            catch (Exception e)
            {
                _Log.Error("Unexpected exception encountered while processing dispatch queue item.", e);
            }
            finally
            {
                _ItemAutoReleasePool.LoopEnd();
            }
        }
    }
}
