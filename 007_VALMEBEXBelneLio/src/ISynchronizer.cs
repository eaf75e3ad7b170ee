/*
 * Synchronizer activated as master or not with a slave list, sharing a settable master system
 * timestamp.
 */
namespace VALMEBEX.BelneLio {

	public interface ISynchronizer {

		bool Active { get; }

		bool Master { get; }

		ISynchronizer[] Slaves { get; }

		void Activate(bool master, ISynchronizer[] slaves);

		long MasterSystemTimestamp { get; set; }

	}
}
