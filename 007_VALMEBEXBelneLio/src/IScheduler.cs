/*
 * Internal scheduler: Start returns a bool, Stop returns a Future, and ScheduledItems can be
 * added, removed, checked or triggered.
 */
namespace VALMEBEX.BelneLio {

	internal interface IScheduler {

		bool Start();

		Future<object> Stop();

		void Add(ScheduledItem item);

		bool Remove(ScheduledItem item);

		bool ItemIsScheduled(ScheduledItem item);

		void Trigger(ScheduledItem item);

	}
}
