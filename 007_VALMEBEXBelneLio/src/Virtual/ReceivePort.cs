/*
 * Keeps a separate ReceiveList for each PacketType, so a receiver waiting for one type is woken
 * only by packets of that type.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Virtual
{
    internal class ReceivePort
    {
        /// <summary>
        /// Only these four types have lists; any other type makes the dictionary indexer throw
        /// KeyNotFoundException in Send or Receive.
        /// </summary>
        Dictionary<PacketType, ReceiveList> _Lists = new Dictionary<PacketType, ReceiveList>()
        {
            { PacketType.Data, new ReceiveList() },
            { PacketType.DataAck, new ReceiveList() },
            { PacketType.Connect, new ReceiveList() },
            { PacketType.ConnectAck, new ReceiveList() }
        };

        public void Send(Packet packet)
        {
            _Lists[packet.Type].Send(packet);
        }

        public Packet Receive(int timeout, PacketType packetType)
        {
            var list = _Lists[packetType];
            return list.Receive(timeout);
        }
    }
}
