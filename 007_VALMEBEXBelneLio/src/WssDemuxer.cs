/*
 * Adds per-stream delivery of encoded media frames to the base demultiplexer. Receivers are held
 * twice, under the shared lock: as a mutable list per stream id, changed by Add and Remove, and as
 * an array copy. The array is republished after each change, and RaiseEncodedFrameReceived reads
 * it without locking. Frames reach receivers on the receiving thread, while the base class events
 * are queued through ManagedThread.Dispatch.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    internal class WssDemuxer : WssDemuxerBase
    {
        private static readonly ILog _log = Log.GetLogger(typeof(WssDemuxer));

        /// <summary>
        /// The list map changes only under _lock; dispatch iterates the array copy, so a receiver
        /// added or removed mid-dispatch affects only later frames.
        /// </summary>
        protected readonly ManagedConcurrentDictionary<string, List<Action1<WssMediaPacket>>> _mediaReceivers = new ManagedConcurrentDictionary<string, List<Action1<WssMediaPacket>>>();
        protected readonly ManagedConcurrentDictionary<string, Action1<WssMediaPacket>[]> _mediaReceiversArrayHash = new ManagedConcurrentDictionary<string, Action1<WssMediaPacket>[]>();

        public WssDemuxer(RelayPort relayPort, WssDepacketizer depacketizer) : base(relayPort, depacketizer)
        {
        }

        /// <summary>
        /// Runs from the base constructor, after _relayPort is assigned but before this class's
        /// constructor body, so it registers on the stored port rather than the argument.
        /// </summary>
        public override void Subscribe(RelayPort relayPort)
        {
            _relayPort.AddEventListener(new Action1<WebSocketReceiveArgs>(OnReceived));
        }

        public override void Unsubscribe(RelayPort relayPort)
        {
            if (relayPort != null)
            {
                // A new delegate over the same method and instance compares equal to the one added
                // in Subscribe, which is what lets this call match it.
                relayPort.RemoveEventListener(new Action1<WebSocketReceiveArgs>(OnReceived));
            }
        }

        public void AddOnEncodedFrameReceived(string streamId, Action1<WssMediaPacket> action)
        {
            lock (_lock)
            {
                List<Action1<WssMediaPacket>> receivers;
                if (!_mediaReceivers.TryGetValue(streamId, out receivers))
                {
                    receivers = new List<Action1<WssMediaPacket>>();
                    _mediaReceivers.TryAdd(streamId, receivers);
                }

                if (receivers != null)
                {
                    // The same action added twice is called twice per frame; each Remove takes out
                    // one occurrence.
                    receivers.Add(action);
                    _mediaReceiversArrayHash.AddOrUpdate(streamId, receivers.ToArray());
                }
                else
                {
                    _mediaReceiversArrayHash.TryRemove(streamId);
                }
            }
        }

        public void RemoveOnEncodedFrameReceived(string streamId, Action1<WssMediaPacket> action)
        {
            lock (_lock)
            {
                List<Action1<WssMediaPacket>> receivers;
                if (_mediaReceivers.TryGetValue(streamId, out receivers))
                {
                    receivers.Remove(action);
                    if (receivers.Count == 0)
                    {
                        _mediaReceivers.TryRemove(streamId);
                        _mediaReceiversArrayHash.TryRemove(streamId);
                    }
                    else
                    {
                        _mediaReceiversArrayHash.AddOrUpdate(streamId, receivers.ToArray());
                    }
                }
            }
        }
       
        /// <summary>
        /// Receivers run one after another on the caller's thread; an exception from one is logged
        /// and the rest still get the frame. A stream with no entry drops the frame without
        /// logging.
        /// </summary>
        protected override void RaiseEncodedFrameReceived(string streamId, WssMediaPacket frame)
        {
            Action1<WssMediaPacket>[] someReceivers = null;
            if (_mediaReceiversArrayHash.TryGetValue(streamId, out someReceivers))
            {
                if (someReceivers != null)
                {
                    foreach (Action1<WssMediaPacket> receiver in someReceivers)
                    {
                        if (receiver != null)
                        {
                            try
                            {
                                receiver(frame);
                            }
                            catch (Exception ex)
                            {
                                _log.Error("Exception dispatching frame.", ex);
                            }
                        }
                    }
                }
                else
                {
                    _log.Warn("Cannot find a listener for the media frame for stream Id " + streamId + ".");
                }
            }
        }
        
        public override void Close()
        {
            // The lock is reentrant, so base.Close taking _lock again on the same thread does not
            // block.
            lock (_lock)
            {
                base.Close();
                _mediaReceivers.Clear();
            }
        }
    }
}
