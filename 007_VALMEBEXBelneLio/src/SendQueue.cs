/*
 * Queues messages and sends them to a transport in batches, one batch at a time. Send adds an item
 * to the pending list and calls TrySendPending, which moves a size-limited run of pending items
 * into the sending list only when nothing is in flight and the transport is connected. Each reply
 * removes the head of the sending list: a success resolves the item's promise, a retryable failure
 * puts it back into pending at its batch index, and other failures reject it. When the last item
 * of a batch completes, the next batch starts, after a doubling delay if that item is being
 * retried.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio {
	internal class SendQueue {
		private readonly ISendQueueTransport _SendQueueTransport;
		private readonly List<SendItem> _Pending = new List<SendItem>();
		private readonly List<SendItem> _Sending = new List<SendItem>();
		private readonly object _Lock = new object();
		private bool _shutDown = false;
		private static ILog _Log = Log.GetLogger(typeof(SendQueue));
		/// <summary>
		/// Batch limit measured in characters of each request's JSON; the first item of a batch is
		/// taken even if it alone exceeds this.
		/// </summary>
		private static int _SendQueueBatchSizeInCharacters = 500000;

		internal SendItem[] PendingItems {
			get {
				SendItem[] result;

				lock (_Lock) {
					result = _Pending.ToArray();
				}

				return result;
			}
		}

		internal SendItem[] SendingItems {
			get {
				SendItem[] result;

				lock (_Lock) {
					result = _Sending.ToArray();
				}

				return result;
			}
		}

		internal static int SendQueueBatchSizeInCharacters {
			get { return _SendQueueBatchSizeInCharacters; }
			set { _SendQueueBatchSizeInCharacters = value; }
		}

		public SendQueue(ISendQueueTransport transport) {
			_SendQueueTransport = transport;
		}

		/// <summary>
		/// Setting the flag first makes later Send calls reject at once; the promises of pending
		/// and sending items are collected before the flush, and the returned promise settles when
		/// either the 3000 delay or the all-items future finishes first.
		/// </summary>
		public Promise<object> Shutdown() {
			_shutDown = true;
			Promise<object> shutDownPromise = new Promise<object>();
			List<Promise<Message>> requestPromiseList = new List<Promise<Message>>();

			foreach (SendItem sendItem in PendingItems) {
				requestPromiseList.Add(sendItem.Promise);
			}

			foreach (SendItem sendItem in SendingItems) {
				requestPromiseList.Add(sendItem.Promise);
			}

			TrySendPending();
			_Log.Debug("Awaiting " + requestPromiseList.Count + " items to complete");
			Future<Message> deferredTimer = PromiseBase<Message>.Delay<Message>(3000);
			Future<Message>[] array = requestPromiseList.ToArray();
			Future<Message> promiseAll = PromiseBase<Message>.All<Message>(array);

			PromiseBase<Message>.Any<Message>(new Future<Message>[] { deferredTimer, promiseAll }).Then(_ => {
				shutDownPromise.Resolve(null);
			}, ex => {
				shutDownPromise.Reject(ex);
			});

			return shutDownPromise;
		}

		/// <summary>
		/// Empties both lists under the lock and rejects every removed item's promise with a
		/// cancellation error.
		/// </summary>
		public void Clear() {
			var items = new List<SendItem>();

			lock (_Lock) {
				items.AddRange(_Sending);
				items.AddRange(_Pending);
				_Sending.Clear();
				_Pending.Clear();
			}

			foreach (SendItem item in items) {
				item.Promise.Reject(new Exception("Request cancelled."));
			}
		}

		public Future<Message> Send(Message message) {
			SendItem item = new SendItem {
				Request = message,
				Promise = new Promise<Message>(),
				SendBackoff = 100
			};

			if (_shutDown) {
				item.Promise.Reject(new Exception("SendQueue is shut down, request cancelled."));
				return item.Promise;
			}

			lock (_Lock) {
				_Pending.Add(item);
			}

			TrySendPending();

			return item.Promise;
		}

		/// <summary>
		/// Always reads index 0 because each taken item is removed from pending. Example with the
		/// limit at 500000: sizes 300000 then 250000 give 550000, so only the first is taken.
		/// </summary>
		internal static SendItem[] TakePending(List<SendItem> sending, List<SendItem> pending) {
			int totalSize = 0;
			int length = pending.Count;

			for (int item = 0; item < length; item++) {
				SendItem candidate = pending[0];
				Message candidateMessage = candidate.Request;
				if (candidateMessage != null) {
					int candidateSize = candidateMessage.ToJson().Length;
					if (item > 0) {
						if (totalSize + candidateSize > SendQueueBatchSizeInCharacters) {
							return sending.ToArray();
						}
					}
					sending.Add(candidate);
					pending.RemoveAt(0);
					totalSize += candidateSize;
				}
			}

			return sending.ToArray();
		}

		internal bool TrySendPending() {
			SendItem[] sendingItems;

			lock (_Lock) {
				// A non-empty sending list means a batch is still in flight; refusing here keeps
				// batches strictly one at a time.
				if (_Sending.Count > 0 || _Pending.Count == 0) {
					return false;
				}

				// Clear takes the same lock again, which the monitor allows on the same thread,
				// and rejects all queued items.
				if (_SendQueueTransport.IsDisconnected) {
					Clear();
				}

				if (!_SendQueueTransport.IsConnected) {
					return false;
				}

				sendingItems = TakePending(_Sending, _Pending);
			}

			if (_Log.IsVerboseEnabled) {
				_Log.Verbose("Starting flush of send queue with " + sendingItems.Length + " items.");
			}

			_SendQueueTransport.StartBatch();

			// ResendIndex is the item's place in the batch, used to put it back at the same
			// position in pending; only the last item's completion starts the next flush.
			for (int i = 0; i < sendingItems.Length; i++) {
				SendItem sendingItem = sendingItems[i];
				sendingItem.ResendIndex = i;
				sendingItem.LastInBatch = (i == (sendingItems.Length - 1));
				sendingItem.SendCounter++;
				DoSend(sendingItem);
			}

			_SendQueueTransport.EndBatch();

			if (_Log.IsVerboseEnabled) {
				_Log.Verbose("Finished flush of send queue with " + sendingItems.Length + " items.");
			}

			return true;
		}

		private void ProcessSendSuccess(SendItem item) {
			RemoveFirstSendingItem();
			item.Promise.Resolve(item.Response);
			ProcessSendComplete(item, false);
		}

		private void ProcessSendPermanentFailure(SendItem item, Exception ex) {
			RemoveFirstSendingItem();
			_Log.Debug("An unrecoverable exception was encountered while sending a message. Will abandon message.", ex);
			item.Promise.Reject(ex);
			ProcessSendComplete(item, false);
		}

		private void ProcessSendTemporaryFailure(SendItem item) {
			ReplaceFirstSendingItem(item);
			ProcessSendComplete(item, true);
		}

		private void ReplaceFirstSendingItem(SendItem item) {
			lock (_Lock) {
				if (_Sending.Count > 0) {
					_Sending.RemoveAt(0);
					_Log.Debug("A recoverable exception was encountered while sending a message. Will attempt to resend after reconnection.", item.Exception);
					_Pending.Insert(item.ResendIndex, item);
				}
			}
		}

		/// <summary>
		/// Remaining items shift down by one so their ResendIndex still matches their place when
		/// put back into pending. Example: in a batch of three, after the first succeeds, the
		/// second retries with index 0 and goes to the front of pending.
		/// </summary>
		private void RemoveFirstSendingItem() {
			lock (_Lock) {
				if (_Sending.Count > 0) {
					_Sending.RemoveAt(0);

					foreach (SendItem payload in _Sending) {
						payload.ResendIndex--;
					}
				}
			}
		}

		/// <summary>
		/// The delay used is the value before doubling, so from 100 the delays run 100, 200, 400,
		/// 800, then 1000 each time.
		/// </summary>
		private void ProcessSendComplete(SendItem item, bool backoff) {
			if (item.LastInBatch) {
				if (backoff) {
					int sendBackoff = item.SendBackoff;
					item.SendBackoff = Math.Min(1000, item.SendBackoff * 2);
					TimeoutTimer timer = new TimeoutTimer(state => {
						TrySendPending();
					}, null);

					try {
						timer.Start(sendBackoff);
					} catch (Exception ex) {
						Log.Error("Could not start SendQueue deferrer timer.", ex);
					}

				} else {
					TrySendPending();
				}
			}
		}

		/// <summary>
		/// A retry counts as temporary only while the item has been sent at most 50 times; after
		/// that, or on a rejected transport future, the item is abandoned.
		/// </summary>
		private void DoSend(SendItem item) {
			_SendQueueTransport.Send(item).Then(i => {
				if (i.Retry) {
					if (item.SendCounter <= 50) {
						ProcessSendTemporaryFailure(i);
					} else {
						ProcessSendPermanentFailure(item, item.Exception);
					}
				} else {
					ProcessSendSuccess(i);
				}
			}, ex => {
				ProcessSendPermanentFailure(item, ex);
			});
		}
	}
}
