// Stand-in for the gateway and media server (they can't be had here): the media server's side of an SFU or MCU connection.
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.StandIn
{
	/// <summary>
	/// The media server's end of a client's SFU or MCU connection: a project <see cref="Connection"/> that answers
	/// the client's offer, with one stream per media section of the offer. Each stream receives into depacketizers
	/// that end in frame-counting null sinks (so the frames the client sends are counted), and has packetizers as
	/// inputs (so a receive-only offer, an SFU downstream, is answered send-only); a downstream's packetizers get
	/// the frames of the upstream it forwards, codec by codec.
	/// Local candidates are held until the answer has gone out, then trickled to the client.
	/// </summary>
	public class MediaServerConnection
	{
		private static ILog _Log = Log.GetLogger(typeof(MediaServerConnection));

		private readonly object _Lock = new object();
		private readonly Connection _Connection;
		private readonly Action1<Candidate> _SendCandidate;
		private readonly List<NullAudioSink> _AudioSinks = new List<NullAudioSink>();
		private readonly List<NullVideoSink> _VideoSinks = new List<NullVideoSink>();
		private readonly List<AudioPipe> _AudioDepacketizers = new List<AudioPipe>();
		private readonly List<VideoPipe> _VideoDepacketizers = new List<VideoPipe>();
		private readonly List<AudioPipe> _AudioPacketizers = new List<AudioPipe>();
		private readonly List<VideoPipe> _VideoPacketizers = new List<VideoPipe>();
		private readonly List<Candidate> _HeldCandidates = new List<Candidate>();
		private bool _AnswerSent;

		/// <summary>The client's connection ID (the ID its messages carry).</summary>
		public string Id { get; private set; }

		/// <summary>The connection type: "sfu" or "mcu".</summary>
		public string Type { get; private set; }

		public string Tag { get; private set; }

		public string MediaId { get; private set; }

		public string ChannelId { get; private set; }

		public StandInClient Client { get; private set; }

		/// <summary>Whether the client receives through this connection (an SFU downstream).</summary>
		public bool IsDownstream { get; private set; }

		public bool HasAudio { get; private set; }

		public bool HasVideo { get; private set; }

		/// <summary>The SSRC of the video the client sends, from its offer (-1 if none).</summary>
		public long VideoSynchronizationSource { get; private set; }

		/// <summary>The upstream whose media this downstream forwards (null if none).</summary>
		public MediaServerConnection Upstream { get; private set; }

		public ConnectionState State
		{
			get { return _Connection.State; }
		}

		/// <summary>The audio frames received from the client so far.</summary>
		public long AudioFramesReceived
		{
			get
			{
				long count = 0;
				foreach (var sink in _AudioSinks)
				{
					count += sink.FrameCount;
				}
				return count;
			}
		}

		/// <summary>The video frames received from the client so far.</summary>
		public long VideoFramesReceived
		{
			get
			{
				long count = 0;
				foreach (var sink in _VideoSinks)
				{
					count += sink.FrameCount;
				}
				return count;
			}
		}

		/// <summary>Raised when the state of the connection changes.</summary>
		public event Action1<MediaServerConnection> OnStateChange;

		/// <summary>Raised when the client's receiver asks for a video key frame (PLI or FIR).</summary>
		public event Action1<MediaServerConnection> OnKeyFrameRequest;

		internal MediaServerConnection(StandInClient client, Message offerMessage, SessionDescription offer, Action1<Candidate> sendCandidate)
		{
			Id = offerMessage.ConnectionId;
			Type = offerMessage.ConnectionType;
			Tag = offerMessage.ConnectionTag;
			MediaId = offerMessage.MediaId;
			ChannelId = offerMessage.ChannelId;
			Client = client;
			IsDownstream = offerMessage.RemoteConnectionId != null || offerMessage.RemoteMediaId != null;
			_SendCandidate = sendCandidate;
			VideoSynchronizationSource = -1;

			var streams = new List<Stream>();
			foreach (var mediaDescription in offer.SdpMessage.MediaDescriptions)
			{
				if (mediaDescription.IsAudio)
				{
					streams.Add(CreateAudioStream());
					HasAudio = true;
				}
				else if (mediaDescription.IsVideo)
				{
					streams.Add(CreateVideoStream());
					HasVideo = true;
					var ssrcs = mediaDescription.GetSsrcAttributes();
					if (ssrcs.Length > 0)
					{
						VideoSynchronizationSource = ssrcs[0].SynchronizationSource;
					}
				}
				else if (mediaDescription.IsApplication)
				{
					streams.Add(new DataStream(new DataChannel("standin")));
				}
			}

			_Connection = new Connection(null, null, streams.ToArray(), false);
			_Connection.OnStateChange += ProcessStateChange;
			_Connection.OnLocalCandidate += ProcessLocalCandidate;
		}

		private AudioStream CreateAudioStream()
		{
			var inputs = new AudioPipe[] { new Opus.Packetizer(), new Pcmu.Packetizer(), new Pcma.Packetizer() };
			_AudioPacketizers.AddRange(inputs);
			var outputs = new IAudioInput[] { CountFrames(new Opus.Depacketizer()), CountFrames(new Pcmu.Depacketizer()), CountFrames(new Pcma.Depacketizer()) };
			return new AudioStream(inputs, outputs);
		}

		private VideoStream CreateVideoStream()
		{
			var inputs = new VideoPipe[] { new Vp8.Packetizer(), new Vp9.Packetizer(), new H264.Packetizer() };
			_VideoPacketizers.AddRange(inputs);
			var outputs = new IVideoInput[] { CountFrames(new Vp8.Depacketizer()), CountFrames(new Vp9.Depacketizer()), CountFrames(new H264.Depacketizer()) };
			var stream = new VideoStream(inputs, outputs);
			stream.OnProcessControlFrames += ProcessVideoControlFrames;
			return stream;
		}

		// the client's receiver asks for a key frame: the gateway passes the request on to the publisher
		private void ProcessVideoControlFrames(MediaControlFrame[] controlFrames)
		{
			foreach (var controlFrame in controlFrames)
			{
				if (controlFrame is PliControlFrame || controlFrame is FirControlFrame)
				{
					var onKeyFrameRequest = OnKeyFrameRequest;
					if (onKeyFrameRequest != null)
					{
						onKeyFrameRequest(this);
					}
					return;
				}
			}
		}

		/// <summary>Hands the frames this upstream receives on to a downstream's packetizers of the same codec, or stops (link false).</summary>
		internal void Forward(MediaServerConnection downstream, bool link)
		{
			foreach (var depacketizer in _AudioDepacketizers)
			{
				foreach (var packetizer in downstream._AudioPacketizers)
				{
					if (!link)
					{
						depacketizer.RemoveOutput(packetizer);
					}
					else if (depacketizer.OutputFormat.IsCompatible(packetizer.InputFormat))
					{
						depacketizer.AddOutput(packetizer);
					}
				}
			}
			foreach (var depacketizer in _VideoDepacketizers)
			{
				foreach (var packetizer in downstream._VideoPacketizers)
				{
					if (!link)
					{
						depacketizer.RemoveOutput(packetizer);
					}
					else if (depacketizer.OutputFormat.IsCompatible(packetizer.InputFormat))
					{
						depacketizer.AddOutput(packetizer);
					}
				}
			}
			downstream.Upstream = link ? this : null;
		}

		private IAudioInput CountFrames(AudioPipe depacketizer)
		{
			var sink = new NullAudioSink(depacketizer.OutputFormat);
			depacketizer.AddOutput(sink);
			_AudioSinks.Add(sink);
			_AudioDepacketizers.Add(depacketizer);
			return depacketizer;
		}

		private IVideoInput CountFrames(VideoPipe depacketizer)
		{
			var sink = new NullVideoSink(depacketizer.OutputFormat);
			depacketizer.AddOutput(sink);
			_VideoSinks.Add(sink);
			_VideoDepacketizers.Add(depacketizer);
			return depacketizer;
		}

		/// <summary>Sets the client's offer and creates, sets and returns the answer.</summary>
		internal Future<SessionDescription> Answer(SessionDescription offer)
		{
			var promise = new Promise<SessionDescription>();
			Action1<Exception> reject = delegate (Exception ex)
			{
				_Log.Error(Id, String.Format("Media server could not answer connection {0}.", Id), ex);
				promise.Reject(ex);
			};
			try
			{
				_Connection.SetRemoteDescription(offer).Then(delegate (SessionDescription remoteDescription)
				{
					_Connection.CreateAnswer().Then(delegate (SessionDescription answer)
					{
						_Connection.SetLocalDescription(answer).Then(delegate (SessionDescription localDescription)
						{
							promise.Resolve(localDescription);
						}, reject);
					}, reject);
				}, reject);
			}
			catch (Exception ex)
			{
				reject(ex);
			}
			return promise;
		}

		/// <summary>Called once the answer is on its way to the client: the held candidates follow it.</summary>
		internal void ProcessAnswerSent()
		{
			Candidate[] held;
			lock (_Lock)
			{
				_AnswerSent = true;
				held = _HeldCandidates.ToArray();
				_HeldCandidates.Clear();
			}
			foreach (var candidate in held)
			{
				_SendCandidate(candidate);
			}
		}

		internal void AddRemoteCandidate(Candidate candidate)
		{
			_Connection.AddRemoteCandidate(candidate).Fail(delegate (Exception ex)
			{
				_Log.Warn(Id, String.Format("Media server could not add a remote candidate to connection {0}.", Id), ex);
			});
		}

		internal void Close()
		{
			_Connection.Close();
		}

		private void ProcessLocalCandidate(Connection connection, Candidate candidate)
		{
			lock (_Lock)
			{
				if (!_AnswerSent)
				{
					_HeldCandidates.Add(candidate);
					return;
				}
			}
			_SendCandidate(candidate);
		}

		private void ProcessStateChange(Connection connection)
		{
			_Log.Info(Id, String.Format("Media server {0} connection {1} of client {2} is {3} (audio frames received: {4}, video frames received: {5}).",
				Type, Id, Client.Id, connection.State.ToString().ToLower(), AudioFramesReceived.ToString(), VideoFramesReceived.ToString()));
			var onStateChange = OnStateChange;
			if (onStateChange != null)
			{
				onStateChange(this);
			}
		}

		/// <summary>Builds the connection info that the gateway tells the other clients of the channel about.</summary>
		internal ConnectionInfo ToConnectionInfo()
		{
			return new ConnectionInfo()
			{
				Id = Id,
				ApplicationId = Client.ApplicationId,
				ChannelId = ChannelId,
				UserId = Client.UserId,
				UserAlias = Client.UserAlias,
				DeviceId = Client.DeviceId,
				DeviceAlias = Client.DeviceAlias,
				ClientId = Client.Id,
				ClientTag = Client.Tag,
				ClientRoles = Client.Roles,
				Tag = Tag,
				Type = Type,
				MediaId = MediaId,
				State = State.ToString().ToLower()
			};
		}
	}
}
