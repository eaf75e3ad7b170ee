/*
 * Runs one ICE candidate gathering against an optional single server and reports the gathered
 * candidates through a future. Run hands a promise to a dispatched thread, which refuses
 * overlapping runs, builds a scheduler and gatherer sharing one lock object, then wires event
 * handlers and starts gathering. Running is cleared and the scheduler stopped on setup exception,
 * gather failure and completion.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	public class IceServerTest {
		private object RunningLock = new object();
		private volatile bool Running;
		private IScheduler _Scheduler;

		public IceServer IceServer {
			get;
			private set;
		}

		public IcePortRange IcePortRange {
			get;
			private set;
		}

		public AddressType[] IceAddressTypes {
			get;
			private set;
		}

		public IceServerTest(IceServer iceServer)
			: this(iceServer, null) {
		}

		public IceServerTest(IceServer iceServer, IcePortRange icePortRange)
			: this(iceServer, icePortRange, null) {
		}

		/// <summary>
		/// A null port range becomes the IcePortRange default (49152 to 65535), and null address
		/// types become both IPv4 and IPv6.
		/// </summary>
		public IceServerTest(IceServer iceServer, IcePortRange icePortRange, AddressType[] iceAddressTypes) {
			if (icePortRange == null) {
				icePortRange = new IcePortRange();
			}
			if (iceAddressTypes == null) {
				iceAddressTypes = new[] { AddressType.IPv4, AddressType.IPv6 };
			}
			IceServer = iceServer;
			IcePortRange = icePortRange;
			IceAddressTypes = iceAddressTypes;
		}

		public Future<IceServerTestResult> Run() {
			return DoRun(new Promise<IceServerTestResult>());
		}

		private Ice.Gatherer IceGatherer {
			get;
			set;
		}

		private Promise<IceServerTestResult> DoRun(Promise<IceServerTestResult> promise) {
			ManagedThread.Dispatch(() => {
				try {
					// Checking and setting Running under the lock lets only one of two overlapping
					// Run calls proceed; the second is rejected and leaves the first run's state
					// alone.
					lock (RunningLock) {
						if (Running) {
							promise.Reject(new Exception("Test is already running."));
							return;
						}
						Running = true;
					}
					var lockObj = new object();
					// A null IceServer passes null rather than an empty array as the server list.
					var iceServers = this.IceServer == null ? null : new[] { IceServer };
					_Scheduler = new Scheduler(lockObj);
					IceGatherer = new Ice.Gatherer(lockObj, _Scheduler, new Ice.GatherOptions(IceGatherPolicy.All, iceServers, IcePortRange, IceAddressTypes), new IceParameters("test", "test"));
					DoRun(promise, new List<Candidate>());
				}
				catch (Exception exception) {
					Running = false;
					if (_Scheduler != null) {
						_Scheduler.Stop();
					}
					promise.Reject(exception);
				}
			});
			return promise;
		}

		private void DoRun(Promise<IceServerTestResult> promise, List<Candidate> candidates) {
			IceGatherer.OnStateChange += g => {
				if (g.State == IceGatheringState.Failed) {
					_Scheduler.Stop();
					Running = false;
					promise.Reject(new Exception(string.Format("ICE gatherer failed.{0}", g.Error == null ? string.Empty : " " + g.Error.Exception.Message)));
				}
				else if (g.State == IceGatheringState.Complete) {
					var result = new IceServerTestResult(candidates.ToArray());
					g.Stop();
					_Scheduler.Stop();
					Running = false;
					promise.Resolve(result);
				}
			};
			IceGatherer.OnLocalCandidate += (g, iceCandidate) => {
				// Candidates build up in the shared list until Complete copies it into the result.
				candidates.Add(iceCandidate.ToCandidate(1, 0));
			};
			// This throw reaches the dispatched catch, which clears Running and rejects the
			// promise.
			if (!IceGatherer.Start()) {
				_Scheduler.Stop();
				throw new Exception("Could not start ICE gatherer.");
			}
		}
	}
}
