/*
 * Adapts packet callbacks to BouncyCastle's blocking DatagramTransport. Push queues an incoming
 * datagram and wakes a waiting reader. Receive copies from the head of the queue, or waits once
 * for up to waitMillis and tries again. Send hands each outgoing record to a callback as its own
 * array. Close sets a flag, wakes any waiter so that it throws IOException, and frees the queued
 * buffers.
 */
using System;
using System.Collections.Generic;

using Org.BouncyCastle.Crypto.Tls;

using VALMEBEX.BelneLio;

namespace VALMEBEX.BelneLio.Dtls.BouncyCastle
{
    class UdpTransport : DatagramTransport
    {
        /// <summary>
        /// With an MTU of 1500, the receive limit is 1500 - 20 - 8 = 1472 and the send limit is
        /// 1500 - 84 - 8 = 1408. Incoming datagrams get the larger allowance, and outgoing ones
        /// keep headroom.
        /// </summary>
        private static int MIN_IP_OVERHEAD = 20;
        private static int MAX_IP_OVERHEAD = MIN_IP_OVERHEAD + 64;
        private static int UDP_OVERHEAD = 8;

        private int ReceiveLimit;
        private int SendLimit;

        /// <summary>
        /// Holds incoming datagrams in arrival order and is guarded by ReceivedPacketsLock. Each
        /// entry was kept in Push and is freed once it is fully read or the transport is closed.
        /// </summary>
        private List<DataBuffer> ReceivedPackets = new List<DataBuffer>();
        private object ReceivedPacketsLock = new object();
        private Action1<byte[]> SendCallback;

        ManagedCondition ReceiveLock;
        private volatile bool Closed;

        public UdpTransport(Action1<byte[]> sendCallback)
        {
            int snifferMtu = 1500;
            ReceiveLimit = snifferMtu - MIN_IP_OVERHEAD - UDP_OVERHEAD;
            SendLimit = snifferMtu - MAX_IP_OVERHEAD - UDP_OVERHEAD;
            SendCallback = sendCallback;
            ReceiveLock = new ManagedCondition();
        }

        public Int32 GetReceiveLimit()
        {
            return ReceiveLimit;
        }

        public Int32 GetSendLimit()
        {
            return SendLimit;
        }

        /// <summary>
        /// Keep is paired with the Free calls in Pull and Close. The pulse wakes a Receive that is
        /// waiting in Halt.
        /// </summary>
        public void Push(DataBuffer packet)
        {
            lock (ReceivedPacketsLock)
            {
                ReceivedPackets.Add(packet);
                packet.Keep();
            }

            lock (ReceiveLock)
            {
                ReceiveLock.Pulse();
            }
        }

        /// <summary>
        /// Returns -1 when the queue is empty. If the head datagram is longer than len, the rest
        /// stays at the head as a subset. For example, a 100-byte packet read with len 60 returns
        /// 60 and leaves 40 bytes for the next call.
        /// </summary>
        private Int32 Pull(byte[] buf, Int32 off, Int32 len)
        {
            lock (ReceivedPacketsLock)
            {
                if (ReceivedPackets.Count > 0)
                {
                    DataBuffer data = ReceivedPackets[0];
                    Int32 copy = MathAssistant.Min(len, data.Length);
                    BitAssistant.Copy(data.Data, data.Index, buf, off, copy);
                    if (copy == data.Length)
                    {
                        ReceivedPackets.RemoveAt(0);
                        data.Free();
                    }
                    else
                    {
                        ReceivedPackets[0] = data.Subset(copy, data.Length - copy);
                    }
                    return copy;
                }
            }
            return -1;
        }

        /// <summary>
        /// Checks the queue, waits once, then checks again. A result of -1 means nothing arrived in
        /// time, and Closed turns into an IOException that ends BouncyCastle's loop.
        /// </summary>
        public Int32 Receive(byte[] buf, Int32 off, Int32 len, Int32 waitMillis)
        {
            lock (ReceiveLock)
            {
                if (Closed) throw new System.IO.IOException("DTLS transport is closed.");
                var receivedPacket = Pull(buf, off, len);
                if (receivedPacket != -1)
                {
                    return receivedPacket;
                }

                ReceiveLock.Halt(waitMillis);
                if (Closed) throw new System.IO.IOException("DTLS transport is closed.");

                receivedPacket = Pull(buf, off, len);
                if (receivedPacket != -1)
                {
                    return receivedPacket;
                }
            }
            return -1;
        }

        /// <summary>
        /// Records over the send limit are only logged and still sent.
        /// </summary>
        public void Send(byte[] buf, Int32 off, Int32 len)
        {
            if (len > SendLimit)
            {
                Log.Debug("DTLS attempts to send message that will be fragmented.");
            }
            if(SendCallback != null)
            {
                // Need to send a new array because the original array will be reused
                SendCallback(BitAssistant.SubArray(buf, off, len));
            }
        }

        /// <summary>
        /// Closed is set before the pulse so that a woken Receive sees it and throws.
        /// </summary>
        public void Close()
        {
            Closed = true;
            lock (ReceiveLock)
            {
                ReceiveLock.Pulse();
            }
            lock (ReceivedPacketsLock)
            {
                // Free all received bytes before clearing.
                foreach (DataBuffer data in ReceivedPackets)
                {
                    data.Free();
                }
                ReceivedPackets.Clear();
            }
        }
    }
}
