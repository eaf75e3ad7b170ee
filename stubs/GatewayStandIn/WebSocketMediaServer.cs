// Stand-in for the gateway and media server (they can't be had here): the WebSocket media server (WMS).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace VALMEBEX.BelneLio.StandIn
{
	/// <summary>
	/// The WebSocket media server the SDK's Wss* classes stream to when a connection uses WebSockets for media.
	/// It listens on ws://127.0.0.1:PORT/ (a plain TCP WebSocket handshake: Mono's HttpListener can't accept
	/// WebSockets) and takes the access token the gateway handed out in the query (<c>token</c>). Each binary
	/// message is a <see cref="WssPacket"/>: STUN requests are answered; a signalling message asking to use
	/// WebSockets for an SFU upstream gets the request's connection info back with WebSocket stream ids for its
	/// audio and video; media packets on those streams are counted as frames; media parameter changes are confirmed;
	/// a connection state update closing the connection ends it.
	/// </summary>
	public class WebSocketMediaServer
	{
		private static ILog _Log = Log.GetLogger(typeof(WebSocketMediaServer));

		private const string AcceptGuid = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11";

		private readonly object _Lock = new object();
		private readonly List<WebSocketMediaConnection> _Connections = new List<WebSocketMediaConnection>();
		private readonly List<TcpClient> _Sockets = new List<TcpClient>();
		private TcpListener _Listener;
		private int _NextStreamId = 1;
		private volatile bool _Started;

		/// <summary>The port the server listens on (chosen by the system).</summary>
		public int Port { get; private set; }

		/// <summary>The access token clients must give in the query.</summary>
		public string AccessToken { get; private set; }

		/// <summary>The URL the gateway gives the clients.</summary>
		public string Url
		{
			get { return String.Format("ws://127.0.0.1:{0}/", Port.ToString()); }
		}

		/// <summary>Every connection that has streamed over the server, closed ones included.</summary>
		public WebSocketMediaConnection[] Connections
		{
			get
			{
				lock (_Lock)
				{
					return _Connections.ToArray();
				}
			}
		}

		public void Start()
		{
			AccessToken = Guid.NewGuid().ToString("N");
			_Listener = new TcpListener(IPAddress.Loopback, 0);
			_Listener.Start();
			Port = ((IPEndPoint)_Listener.LocalEndpoint).Port;
			_Started = true;
			new Thread(Listen) { IsBackground = true, Name = "WebSocketMediaServer" }.Start();
			_Log.Info(String.Format("WebSocket media server stand-in listening at {0}.", Url));
		}

		public void Stop()
		{
			if (!_Started)
			{
				return;
			}
			_Started = false;
			_Listener.Stop();
			TcpClient[] sockets;
			lock (_Lock)
			{
				sockets = _Sockets.ToArray();
				_Sockets.Clear();
			}
			foreach (var socket in sockets)
			{
				socket.Close();
			}
		}

		/// <summary>Finds a connection by the client's connection ID.</summary>
		public WebSocketMediaConnection GetConnection(string connectionId)
		{
			lock (_Lock)
			{
				for (var i = _Connections.Count - 1; i >= 0; i--)
				{
					if (_Connections[i].Id == connectionId)
					{
						return _Connections[i];
					}
				}
			}
			return null;
		}

		private void Listen()
		{
			while (_Started)
			{
				TcpClient socket;
				try
				{
					socket = _Listener.AcceptTcpClient();
				}
				catch (Exception ex)
				{
					if (_Started)
					{
						_Log.Error("Could not accept a WebSocket connection.", ex);
					}
					return;
				}
				lock (_Lock)
				{
					_Sockets.Add(socket);
				}
				new Thread(delegate ()
				{
					Serve(socket);
				}) { IsBackground = true, Name = "WebSocketMediaServer client" }.Start();
			}
		}

		private void Serve(TcpClient socket)
		{
			var session = new List<WebSocketMediaConnection>();
			try
			{
				socket.NoDelay = true;
				var stream = socket.GetStream();
				if (!Handshake(stream))
				{
					return;
				}
				var send = new object();
				Action1<WssPacket> reply = delegate (WssPacket packet)
				{
					WriteFrame(stream, send, 2, packet.Buffer.ToBytes());
				};
				while (_Started)
				{
					int opcode;
					var payload = ReadMessage(stream, send, out opcode);
					if (payload == null)
					{
						return;
					}
					if (opcode == 2 && payload.Length >= 2)
					{
						ProcessPacket(WssPacket.Parse(DataBuffer.FromBytes(payload)), reply, session);
					}
				}
			}
			catch (Exception ex)
			{
				if (_Started)
				{
					_Log.Debug("A WebSocket media session ended.", ex);
				}
			}
			finally
			{
				foreach (var connection in session)
				{
					connection.End(ConnectionState.Closed);
				}
				lock (_Lock)
				{
					_Sockets.Remove(socket);
				}
				socket.Close();
			}
		}

		#region WebSocket

		// reads the HTTP upgrade request and answers it; false if it is refused
		private bool Handshake(NetworkStream stream)
		{
			var head = new StringBuilder();
			while (!head.ToString().EndsWith("\r\n\r\n"))
			{
				var b = stream.ReadByte();
				if (b < 0 || head.Length > 16384)
				{
					return false;
				}
				head.Append((char)b);
			}
			var lines = head.ToString().Split(new string[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
			var target = lines[0].Split(' ').Length > 1 ? lines[0].Split(' ')[1] : "/";
			string key = null;
			foreach (var line in lines)
			{
				var colon = line.IndexOf(':');
				if (colon > 0 && line.Substring(0, colon).Trim().Equals("Sec-WebSocket-Key", StringComparison.OrdinalIgnoreCase))
				{
					key = line.Substring(colon + 1).Trim();
				}
			}

			string token = null;
			var query = target.IndexOf('?');
			if (query >= 0)
			{
				foreach (var pair in target.Substring(query + 1).Split('&'))
				{
					if (pair.StartsWith("token="))
					{
						token = Uri.UnescapeDataString(pair.Substring("token=".Length));
					}
				}
			}

			string refusal = null;
			if (key == null)
			{
				refusal = "400 Bad Request";
			}
			else if (token != AccessToken)
			{
				refusal = "401 Unauthorized";
			}
			if (refusal != null)
			{
				_Log.Warn(String.Format("Refused a WebSocket media connection: {0}.", refusal));
				var refused = Encoding.ASCII.GetBytes("HTTP/1.1 " + refusal + "\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
				stream.Write(refused, 0, refused.Length);
				return false;
			}

			string accept;
			using (var sha1 = SHA1.Create())
			{
				accept = Convert.ToBase64String(sha1.ComputeHash(Encoding.ASCII.GetBytes(key + AcceptGuid)));
			}
			var response = Encoding.ASCII.GetBytes("HTTP/1.1 101 Switching Protocols\r\nUpgrade: websocket\r\nConnection: Upgrade\r\nSec-WebSocket-Accept: " + accept + "\r\n\r\n");
			stream.Write(response, 0, response.Length);
			return true;
		}

		// reads one (possibly fragmented) message, answering pings; null when the socket closes
		private static byte[] ReadMessage(NetworkStream stream, object send, out int opcode)
		{
			opcode = 0;
			var message = new MemoryStream();
			while (true)
			{
				var header = ReadExactly(stream, 2);
				if (header == null)
				{
					return null;
				}
				var fin = (header[0] & 0x80) != 0;
				var frameOpcode = header[0] & 0x0F;
				var masked = (header[1] & 0x80) != 0;
				long length = header[1] & 0x7F;
				if (length == 126)
				{
					var extended = ReadExactly(stream, 2);
					length = (extended[0] << 8) | extended[1];
				}
				else if (length == 127)
				{
					var extended = ReadExactly(stream, 8);
					length = 0;
					for (var i = 0; i < 8; i++)
					{
						length = (length << 8) | extended[i];
					}
				}
				var mask = masked ? ReadExactly(stream, 4) : null;
				var payload = ReadExactly(stream, (int)length);
				if (payload == null)
				{
					return null;
				}
				if (mask != null)
				{
					for (var i = 0; i < payload.Length; i++)
					{
						payload[i] ^= mask[i % 4];
					}
				}

				if (frameOpcode == 8)
				{
					WriteFrame(stream, send, 8, new byte[0]);
					return null;
				}
				if (frameOpcode == 9)
				{
					WriteFrame(stream, send, 10, payload);
					continue;
				}
				if (frameOpcode == 10)
				{
					continue;
				}
				if (frameOpcode != 0)
				{
					opcode = frameOpcode;
				}
				message.Write(payload, 0, payload.Length);
				if (fin)
				{
					return message.ToArray();
				}
			}
		}

		private static byte[] ReadExactly(NetworkStream stream, int count)
		{
			var bytes = new byte[count];
			var read = 0;
			while (read < count)
			{
				var n = stream.Read(bytes, read, count - read);
				if (n <= 0)
				{
					return null;
				}
				read += n;
			}
			return bytes;
		}

		private static void WriteFrame(NetworkStream stream, object send, int opcode, byte[] payload)
		{
			var frame = new MemoryStream();
			frame.WriteByte((byte)(0x80 | opcode));
			if (payload.Length < 126)
			{
				frame.WriteByte((byte)payload.Length);
			}
			else if (payload.Length <= 0xFFFF)
			{
				frame.WriteByte(126);
				frame.WriteByte((byte)(payload.Length >> 8));
				frame.WriteByte((byte)payload.Length);
			}
			else
			{
				frame.WriteByte(127);
				for (var i = 7; i >= 0; i--)
				{
					frame.WriteByte((byte)((long)payload.Length >> (8 * i)));
				}
			}
			frame.Write(payload, 0, payload.Length);
			var bytes = frame.ToArray();
			lock (send)
			{
				stream.Write(bytes, 0, bytes.Length);
			}
		}

		#endregion

		#region WMS packets

		private void ProcessPacket(WssPacket packet, Action1<WssPacket> reply, List<WebSocketMediaConnection> session)
		{
			var type = packet.PacketType;
			if (type == WssPacketType.StunRequest)
			{
				reply(new WssStunResponse(((WssStunRequest)packet).TransactionId));
			}
			else if (type == WssPacketType.SignallingMessage)
			{
				var message = ((WssSignallingMessage)packet).Message;
				if (message != null)
				{
					ProcessSignallingMessage(message, reply, session);
				}
			}
			else if (type == WssPacketType.WssMediaPacket)
			{
				var streamId = packet.StreamId;
				foreach (var connection in session)
				{
					connection.ProcessMediaPacket(streamId);
				}
			}
			else if (type == WssPacketType.ChangeMediaParametersRequest)
			{
				reply(new WssChangeMediaParametersResponse(packet.StreamId));
			}
			else if (type == WssPacketType.ConnectionStateUpdate)
			{
				var update = (WssConnectionStateUpdate)packet;
				foreach (var connection in session)
				{
					if (connection.Id == update.ConnectionId && (update.State == ConnectionState.Closed || update.State == ConnectionState.Failed))
					{
						connection.End(update.State);
					}
				}
			}
		}

		// a request to stream a connection's media: its connection info comes back with the stream ids to use
		private void ProcessSignallingMessage(Message message, Action1<WssPacket> reply, List<WebSocketMediaConnection> session)
		{
			if (message.Type != MessageType.UseWebSocketsForSfuUpstream)
			{
				_Log.Warn(String.Format("The WebSocket media server stand-in does not serve '{0}' messages (connection {1}).", message.Type, message.ConnectionId));
				return;
			}
			var info = message.Payload == null ? null : ConnectionInfo.FromJson(message.Payload);
			if (info == null || message.ConnectionId == null)
			{
				_Log.Warn("A request to use WebSockets for an SFU upstream carries no connection info.");
				return;
			}
			int audioStreamId = -1, videoStreamId = -1;
			lock (_Lock)
			{
				if (info.AudioStream != null && message.StreamAudioOverWebSocket)
				{
					audioStreamId = _NextStreamId++;
					info.AudioStream.WebSocketStreamId = audioStreamId;
				}
				if (info.VideoStream != null && message.StreamVideoOverWebSocket)
				{
					videoStreamId = _NextStreamId++;
					info.VideoStream.WebSocketStreamId = videoStreamId;
				}
			}
			var connection = new WebSocketMediaConnection(message, audioStreamId, videoStreamId);
			lock (_Lock)
			{
				_Connections.Add(connection);
			}
			session.Add(connection);
			_Log.Info(String.Format("WebSocket media server streams SFU upstream connection {0} of client {1} in channel {2} (audio stream {3}, video stream {4}).",
				connection.Id, connection.ClientId, connection.ChannelId, audioStreamId.ToString(), videoStreamId.ToString()));

			var response = message.Clone();
			response.Payload = info.ToJson();
			reply(new WssSignallingMessage(response));
		}

		#endregion
	}

	/// <summary>A connection streaming its media to the WebSocket media server stand-in: the frames it has sent.</summary>
	public class WebSocketMediaConnection
	{
		private long _AudioFramesReceived;
		private long _VideoFramesReceived;
		private volatile bool _Ended;

		/// <summary>The client's connection ID.</summary>
		public string Id { get; private set; }

		public string ClientId { get; private set; }

		public string ChannelId { get; private set; }

		public int AudioStreamId { get; private set; }

		public int VideoStreamId { get; private set; }

		/// <summary>Connected while the client streams, then Closed or Failed.</summary>
		public ConnectionState State { get; private set; }

		public long AudioFramesReceived
		{
			get { return Interlocked.Read(ref _AudioFramesReceived); }
		}

		public long VideoFramesReceived
		{
			get { return Interlocked.Read(ref _VideoFramesReceived); }
		}

		internal WebSocketMediaConnection(Message request, int audioStreamId, int videoStreamId)
		{
			Id = request.ConnectionId;
			ClientId = request.ClientId;
			ChannelId = request.ChannelId;
			AudioStreamId = audioStreamId;
			VideoStreamId = videoStreamId;
			State = ConnectionState.Connected;
		}

		internal void ProcessMediaPacket(int streamId)
		{
			if (_Ended)
			{
				return;
			}
			if (streamId == AudioStreamId)
			{
				Interlocked.Increment(ref _AudioFramesReceived);
			}
			else if (streamId == VideoStreamId)
			{
				Interlocked.Increment(ref _VideoFramesReceived);
			}
		}

		internal void End(ConnectionState state)
		{
			if (_Ended)
			{
				return;
			}
			_Ended = true;
			State = state;
			var log = Log.GetLogger(typeof(WebSocketMediaConnection));
			log.Info(String.Format("WebSocket media connection {0} of client {1} ended {2}: {3} audio and {4} video frames received.",
				Id, ClientId, state.ToString().ToLower(), AudioFramesReceived.ToString(), VideoFramesReceived.ToString()));
		}
	}
}
