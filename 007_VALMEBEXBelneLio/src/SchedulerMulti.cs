using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    internal sealed class SchedulerMulti : IScheduler
    {
        public SchedulerMulti()
        {
            _Id = Utility.GenerateId();
            _Added = false;
        }

        private readonly string _Id;
        private bool _Added;

        /// <summary>
        /// One scheduler is shared by every instance; each instance marks its items with its own id
        /// so Stop can remove only those.
        /// </summary>
        private static Scheduler _SchedulerInternal = new Scheduler(new object());

        /// <summary>
        /// Always reports success, whether or not the shared scheduler was already running.
        /// </summary>
        public bool Start()
        {
            // Start the scheduler if it is not currently running
            if (!_SchedulerInternal.IsStarted)
            {
                _SchedulerInternal.Start();
            }

            return true;
        }

        /// <summary>
        /// Stop never halts the shared scheduler, since other instances may still use it; it only
        /// drops this instance's items and returns an already-resolved promise.
        /// </summary>
        public Future<object> Stop()
        {
            if (_Added)
            {
                // Clean out any items we added
                _SchedulerInternal.RemoveAll(_Id);
                _Added = false;
            }

            var promise = new Promise<object>();
            promise.Resolve(null);
            return promise;
        }

        public void Add(ScheduledItem item)
        {
            item.SchedulerId = _Id;

            // Add the item to the scheduler
            _SchedulerInternal.Add(item);

            _Added = true;
        }

        public bool Remove(ScheduledItem item)
        {
            // Remove the item from the scheduler
            return _SchedulerInternal.Remove(item);
        }

        public bool ItemIsScheduled(ScheduledItem item)
        {
            return _SchedulerInternal.ItemIsScheduled(item);
        }

        public void Trigger(ScheduledItem item)
        {
            // Tagged like Add so that Stop also clears triggered items.
            item.SchedulerId = _Id;

            // Trigger the item in the scheduler
            _SchedulerInternal.Trigger(item);

            _Added = true;
        }
    }
}
