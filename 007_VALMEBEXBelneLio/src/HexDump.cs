using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Writes the plain (decrypted) RTP and RTCP packets a transport sends and receives to a text file, one hex dump per
	/// packet, each headed by its direction (I/O) and time of day. The file reads back into a capture with Wireshark's
	/// text2pcap: <c>text2pcap -D -t "%H:%M:%S." -u 5004,5004 dump.txt dump.pcap</c>, then "Decode As RTP".
	/// </summary>
	public class HexDump
	{
		private static ILog _log = Log.GetLogger(typeof(HexDump));

		private readonly object _Lock = new object();
		private readonly DateTime _StartTime;
		private readonly long _StartTimestamp;
		private bool _WriteFailed;

		/// <summary>
		/// Gets the path of the file written to.
		/// </summary>
		public string Path { get; private set; }

		/// <summary>
		/// Creates a hex dump that appends to the given file.
		/// </summary>
		public HexDump(string path)
		{
			if (path == null)
			{
				throw new ArgumentNullException("path");
			}
			Path = path;
			_StartTime = DateTime.Now;
			_StartTimestamp = ManagedStopwatch.GetTimestamp();
		}

		/// <summary>
		/// Writes an RTP packet: the header and the payload.
		/// </summary>
		/// <param name="outbound">Whether the packet is sent (true) or received (false).</param>
		/// <param name="timestamp">When, in <see cref="ManagedStopwatch"/> ticks (100 ns).</param>
		public void WriteRtp(bool outbound, long timestamp, RtpPacketHeader header, DataBuffer payload)
		{
			if (header == null)
			{
				return;
			}
			var headerLength = header.CalculateHeaderLength();
			var headerBuffer = DataBuffer.Allocate(headerLength);
			header.WriteTo(headerBuffer, 0);

			// A null payload writes the header alone.
			var payloadLength = payload == null ? 0 : payload.Length;
			var bytes = new byte[headerLength + payloadLength];
			System.Buffer.BlockCopy(headerBuffer.Data, headerBuffer.Index, bytes, 0, headerLength);
			if (payloadLength > 0)
			{
				System.Buffer.BlockCopy(payload.Data, payload.Index, bytes, headerLength, payloadLength);
			}
			Write(outbound, timestamp, bytes);
		}

		/// <summary>
		/// Writes RTCP packets, as one compound packet.
		/// </summary>
		/// <param name="outbound">Whether the packets are sent (true) or received (false).</param>
		/// <param name="timestamp">When, in <see cref="ManagedStopwatch"/> ticks (100 ns).</param>
		internal void WriteRtcp(bool outbound, long timestamp, Rtcp.Packet[] packets)
		{
			if (packets == null || packets.Length == 0)
			{
				return;
			}
			var length = 0;
			foreach (var packet in packets)
			{
				length += PacketLength(packet);
			}
			var bytes = new byte[length];
			var offset = 0;
			foreach (var packet in packets)
			{
				var packetLength = PacketLength(packet);
				if (packetLength > 0)
				{
					System.Buffer.BlockCopy(packet.Buffer.Data, packet.Buffer.Index, bytes, offset, packetLength);
					offset += packetLength;
				}
			}
			Write(outbound, timestamp, bytes);
		}

		private static int PacketLength(Rtcp.Packet packet)
		{
			if (packet == null || packet.Buffer == null)
			{
				return 0;
			}
			// The length is capped at the buffer's length so BlockCopy never reads past it. Both
			// loops in WriteRtcp call this, so the copied total always equals the allocated size.
			return MathAssistant.Min(packet.Length, packet.Buffer.Length);
		}

		private void Write(bool outbound, long timestamp, byte[] bytes)
		{
			// Wall time is rebuilt from the stopwatch offset since construction, so entries stay
			// ordered even if the system clock jumps. Ticks are 100 ns, so a timestamp 5,000,000
			// ticks after _StartTimestamp prints 0.5 s after _StartTime.
			var time = _StartTime.AddTicks(timestamp - _StartTimestamp);

			var sb = new StringBuilder();
			// Each header line is "O" (sent) or "I" (received), then the time with microseconds,
			// e.g. "O 14:03:07.250000". This matches the text2pcap "-D -t" options in the summary.
			sb.Append(outbound ? "O " : "I ");
			sb.Append(time.ToString("HH:mm:ss.ffffff", CultureInfo.InvariantCulture));
			sb.Append('\n');
			for (var i = 0; i < bytes.Length; i += 16)
			{
				// Every row starts with the six-digit hex offset of its first byte (000000,
				// 000010, 000020, ...) and holds up to 16 bytes. text2pcap needs the offset to
				// join rows into one packet.
				sb.Append(i.ToString("x6", CultureInfo.InvariantCulture));
				for (var j = i; j < i + 16 && j < bytes.Length; j++)
				{
					sb.Append(' ');
					sb.Append(bytes[j].ToString("x2", CultureInfo.InvariantCulture));
				}
				sb.Append('\n');
			}
			// The blank line ends the packet, so the next header starts a new frame.
			sb.Append('\n');

			// Appends are serialized, so dumps from concurrent send and receive paths never
			// interleave inside the file.
			lock (_Lock)
			{
				try
				{
					File.AppendAllText(Path, sb.ToString());
					// A success clears the flag, so the next failure after a recovery is logged
					// again.
					_WriteFailed = false;
				}
				catch (Exception ex)
				{
					// Only the first failure in a run is logged, so a locked or missing file
					// cannot flood the log once per packet.
					if (!_WriteFailed)
					{
						_log.Warn(string.Format("Could not write the hex dump to {0}.", Path), ex);
					}
					_WriteFailed = true;
				}
			}
		}
	}
}
