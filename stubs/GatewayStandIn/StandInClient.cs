// Stand-in for the gateway and media server (they can't be had here): a client registered with the stand-in gateway.
using System;
using System.Collections.Generic;
using System.Threading;

namespace VALMEBEX.BelneLio.StandIn
{
	/// <summary>
	/// A gateway client registered through a handshake: who it is (from its register message), the channels it
	/// has joined, and the queue of gateway messages pushed to it through its long poll.
	/// </summary>
	public class StandInClient
	{
		private readonly object _Lock = new object();
		private readonly Queue<Message> _Pushes = new Queue<Message>();
		private readonly List<string> _ChannelIds = new List<string>();
		private bool _Closed;

		/// <summary>The Bayeux client ID given in the handshake reply.</summary>
		public string BayeuxClientId { get; private set; }

		public string ApplicationId { get; private set; }

		public string UserId { get; private set; }

		public string UserAlias { get; internal set; }

		public string DeviceId { get; private set; }

		public string DeviceAlias { get; internal set; }

		/// <summary>The gateway client ID (the SDK <c>Client.Id</c>).</summary>
		public string Id { get; private set; }

		public string Tag { get; internal set; }

		public string[] Roles { get; internal set; }

		/// <summary>The client reports its unregister message carried (null until it unregisters).</summary>
		public ClientReport[] ClientReports { get; internal set; }

		/// <summary>The channel reports its unregister message carried (null until it unregisters).</summary>
		public ChannelReport[] ChannelReports { get; internal set; }

		/// <summary>The Bayeux channel the client is subscribed to for pushed messages.</summary>
		public string PushChannel
		{
			get { return "/client/" + BayeuxClientId; }
		}

		public string[] ChannelIds
		{
			get
			{
				lock (_Lock)
				{
					return _ChannelIds.ToArray();
				}
			}
		}

		public bool IsClosed
		{
			get
			{
				lock (_Lock)
				{
					return _Closed;
				}
			}
		}

		internal StandInClient(string bayeuxClientId, Message registerMessage, string[] roles)
		{
			BayeuxClientId = bayeuxClientId;
			ApplicationId = registerMessage.ApplicationId;
			UserId = registerMessage.UserId;
			UserAlias = registerMessage.UserAlias;
			DeviceId = registerMessage.DeviceId;
			DeviceAlias = registerMessage.DeviceAlias;
			Id = registerMessage.ClientId;
			Tag = registerMessage.ClientTag;
			Roles = registerMessage.ClientRoles ?? roles;
		}

		public bool IsIn(string channelId)
		{
			lock (_Lock)
			{
				return _ChannelIds.Contains(channelId);
			}
		}

		internal bool AddChannel(string channelId)
		{
			lock (_Lock)
			{
				if (_ChannelIds.Contains(channelId))
				{
					return false;
				}
				_ChannelIds.Add(channelId);
				return true;
			}
		}

		internal bool RemoveChannel(string channelId)
		{
			lock (_Lock)
			{
				return _ChannelIds.Remove(channelId);
			}
		}

		public ClientInfo ToClientInfo()
		{
			return new ClientInfo(UserId, UserAlias, DeviceId, DeviceAlias, Id, Tag, Roles, null);
		}

		/// <summary>Fills the remote-client fields of a message (the fields a receiver reads its sender from).</summary>
		internal void SetAsRemote(Message message)
		{
			message.RemoteUserId = UserId;
			message.RemoteDeviceId = DeviceId;
			message.RemoteClientId = Id;
			message.UserAlias = UserAlias;
			message.DeviceAlias = DeviceAlias;
			message.ClientTag = Tag;
			message.ClientRoles = Roles;
		}

		/// <summary>Queues a message for the client's next long poll.</summary>
		internal void Push(Message message)
		{
			lock (_Lock)
			{
				if (_Closed)
				{
					return;
				}
				_Pushes.Enqueue(message);
				Monitor.PulseAll(_Lock);
			}
		}

		/// <summary>
		/// Waits (a long poll) until messages are queued for the client, it is closed, or the timeout passes;
		/// returns the queued messages (none on timeout).
		/// </summary>
		internal Message[] WaitForPushes(int timeout)
		{
			var deadline = DateTime.UtcNow.AddMilliseconds(timeout);
			lock (_Lock)
			{
				while (_Pushes.Count == 0 && !_Closed)
				{
					var remaining = (int)(deadline - DateTime.UtcNow).TotalMilliseconds;
					if (remaining <= 0)
					{
						break;
					}
					Monitor.Wait(_Lock, remaining);
				}
				var messages = _Pushes.ToArray();
				_Pushes.Clear();
				return messages;
			}
		}

		/// <summary>Ends the client's session: a waiting long poll returns at once.</summary>
		internal void Close()
		{
			lock (_Lock)
			{
				_Closed = true;
				_ChannelIds.Clear();
				Monitor.PulseAll(_Lock);
			}
		}
	}
}
