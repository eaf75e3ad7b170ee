/*
 * Incoming peer offer waiting for the application to accept or reject it. The constructor reads
 * the offer SDP to find which media it contains. The Accept overloads and Reject hand the offer to
 * its Channel. Messages passed to ProcessMessage either buffer candidates or cancel the offer. All
 * of these run under one private lock.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
    public class PeerConnectionOffer {

		private object _Lock = new object();

		/// <summary>
		/// Candidate messages passed to ProcessMessage, kept in arrival order.
		/// </summary>
		private List<Message> _EarlyCandidateMessages = new List<Message>();

        public Channel Channel { get; private set; }
        public ClientInfo RemoteClientInfo { get; private set; }
        public string RemoteConnectionId { get; private set; }
	    public string ConnectionTag { get; private set; }
	    public SessionDescription Offer { get; private set; }
        public bool HasAudio { get; private set; }
        public bool HasVideo { get; private set; }
        public bool HasData { get; private set; }
		public bool RemoteClosed { get; private set; }
		public bool RemoteFailed { get; private set; }
		public event Action0 OnCancel;

		/// <summary>
		/// Returns a new array on each read, so callers cannot change the buffered list.
		/// </summary>
		internal Message[] EarlyCandidateMessages {
			get { return _EarlyCandidateMessages.ToArray(); }
		}

		internal PeerConnectionOffer(Channel channel, ClientInfo remoteClientInfo, string remoteConnectionId, string connectionTag, SessionDescription offer) {
			this.Channel = channel;
			RemoteClientInfo = remoteClientInfo;
			RemoteConnectionId = remoteConnectionId;
            ConnectionTag = connectionTag;
            Offer = offer;

			// Marks each media kind present in at least one SDP media section. Other media types
			// are ignored, and repeated sections leave the flag set.
			foreach (var mediaDescription in Offer.SdpMessage.MediaDescriptions) {
				if (mediaDescription.Media.MediaType == Sdp.MediaType.Audio) {
					HasAudio = true;
				} else if (mediaDescription.Media.MediaType == Sdp.MediaType.Video) {
                    HasVideo = true;
				} else if (mediaDescription.Media.MediaType == Sdp.MediaType.Application) {
					HasData = true;
				}
			}
		}

        /// <summary>
        /// Each Accept overload passes only the streams it was given to
        /// Channel.CreatePeerConnection. It holds the lock, so acceptance cannot interleave with
        /// ProcessMessage.
        /// </summary>
        public PeerConnection Accept(AudioStream audioStream) {
			lock (_Lock) {
				return Channel.CreatePeerConnection(this, audioStream);
			}
		}

        public PeerConnection Accept(VideoStream videoStream) {
			lock (_Lock) {
				return Channel.CreatePeerConnection(this, videoStream);
			}
		}

		public PeerConnection Accept(DataStream dataStream) {
			lock (_Lock) {
				return Channel.CreatePeerConnection(this, dataStream);
			}
		}

        public PeerConnection Accept(AudioStream audioStream, VideoStream videoStream) {
			lock (_Lock) {
				return Channel.CreatePeerConnection(this, audioStream, videoStream);
			}
		}

		public PeerConnection Accept(AudioStream audioStream, DataStream dataStream) {
			lock (_Lock) {
				return Channel.CreatePeerConnection(this, audioStream, dataStream);
			}
		}

		public PeerConnection Accept(VideoStream videoStream, DataStream dataStream) {
			lock (_Lock) {
				return Channel.CreatePeerConnection(this, videoStream, dataStream);
			}
		}

        public PeerConnection Accept(AudioStream audioStream, VideoStream videoStream, DataStream dataStream) {
			lock (_Lock) {
				return Channel.CreatePeerConnection(this, audioStream, videoStream, dataStream);
			}
		}

        /// <summary>
        /// Rejection is delegated to the channel under the same lock.
        /// </summary>
        public Future<object> Reject() {
			lock (_Lock) {
				return Channel.RejectPeerConnection(this);
			}
		}

		internal void ProcessMessage(Message message) {
			lock (_Lock) {
				// Close and Fail set their flag and raise OnCancel while the lock is still held,
				// so the handler runs before any later message is processed. Other message types
				// are ignored.
				if (message.Type == MessageType.Candidate) {
					_EarlyCandidateMessages.Add(message);
				}
				else if (message.Type == MessageType.Close) {
					RemoteClosed = true;

					var onCancel = OnCancel;
					if (onCancel != null) {
						onCancel();
					}
				}
				else if (message.Type == MessageType.Fail) {
					RemoteFailed = true;

					var onCancel = OnCancel;
					if (onCancel != null) {
						onCancel();
					}
				}
			}
		}
	}
}
