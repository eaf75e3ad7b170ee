/*
 * Models one ICE candidate, local or remote: its address and port, related address, type,
 * foundation, priority, protocol and lifecycle state. Type, foundation, priority and protocol each
 * keep two values, one taken from signalling and one learned from STUN requests, and the public
 * getter prefers the signalled value. Static helpers compute the priority number from type, local
 * preference and component, invert that number, and build a hashed foundation for local
 * candidates. Sends go through delegates assigned from outside and run only while the state allows
 * it. State changes happen under a lock that may be shared with other objects, and they raise
 * OnStateChange.
 */
using System;
using System.Threading;

using VALMEBEX.BelneLio.Stun;

namespace VALMEBEX.BelneLio.Ice
{
    class Candidate
    {
        /// <summary>
        /// Built lazily by the LogContext getter from Id, or replaced by UpdateLogContext.
        /// </summary>
        private LogContext _logContext;

        internal protected LogContext LogContext
        {
            get
            {
                if (_logContext == null)
                {
                    _logContext = new LogContext
                    {
                        CandidateId = this.Id
                    };
                }

                return _logContext;
            }
        }

        /// <summary>
        /// Stores a clone of the given context, or a fresh context when null, then stamps this
        /// candidate's Id on it so log lines name the candidate even when the context came from
        /// elsewhere.
        /// </summary>
        internal void UpdateLogContext(LogContext context)
        {
            if (context != null)
            {
                _logContext = context.Clone();
            }
            else
            {
                _logContext = new LogContext();
            }

            _logContext.CandidateId = this.Id;
        }

        public string Id { get; set; }

        #region Fields
        /// <summary>
        /// Type preferences that form the top part of the priority: host ranks highest, then peer
        /// reflexive, server reflexive, UDP relay, and TCP relay at zero. Changing them changes
        /// both CalculatePriority and CalculateLocalPreference.
        /// </summary>
        private static readonly byte _hostTypePreference = 126;
        private static readonly byte _peerReflexivePreference = 110;
        private static readonly byte _serverReflexivePreference = 100;
        private static readonly byte _udpRelayPreference = 50;
        private static readonly byte _tcpRelayPreference = 0;

        /// <summary>
        /// Either passed in by the creator, so several objects can serialise on one monitor, or a
        /// private object when null was given.
        /// </summary>
        private readonly object _Lock;

        private LocalCandidateState _State;

        private string _IPAddress;
        #endregion

        public static int GetHostTypePreference()
        {
            return _hostTypePreference;
        }

        public static int GetPeerReflexivePreference()
        {
            return _peerReflexivePreference;
        }

        public static int GetServerReflexivePreference()
        {
            return _serverReflexivePreference;
        }

        public static int GetUdpRelayPreference()
        {
            return _udpRelayPreference;
        }

        public static int GetTcpRelayPreference()
        {
            return _tcpRelayPreference;
        }

        internal long AdapterSpeed { get; set; }

        private CandidateType _typeOverSignalling = CandidateType.Unknown;
        private CandidateType _typeOverStunRequest = CandidateType.Unknown;
        
        /// <summary>
        /// The signalled type wins; the STUN-learned type is used only while the signalled one is
        /// Unknown.
        /// </summary>
        public CandidateType Type 
	    {
            get
            {
                if (TypeOverSignalling != CandidateType.Unknown)
                {
                    return TypeOverSignalling;
                }
                else
                {
                    return TypeOverStunRequest;
                }
            }
	    }

        public CandidateType TypeOverSignalling
        {
            get
            {
                return _typeOverSignalling;
            }
            set
            {
                _typeOverSignalling = value;
            }
        }

        public CandidateType TypeOverStunRequest
        {
            get
            {
                return _typeOverStunRequest;
            }
            set
            {
                _typeOverStunRequest = value;
            }
        }

        /// <summary>
        /// A null signalled foundation falls back to the STUN-learned one.
        /// </summary>
        public string Foundation {
            get
            {
                if (FoundationOverSignalling != null)
                {
                    return FoundationOverSignalling;
                }
                else
                {
                    return FoundationOverStunRequest;
                }
            }
        }

        public string FoundationOverSignalling { get; set; }

        public string FoundationOverStunRequest { get; set; }

        /// <summary>
        /// Only a positive signalled priority counts; 0 or Unset (-1) falls back to the
        /// STUN-learned priority.
        /// </summary>
        public long Priority 
	    {
            get
            {
                if (PriorityOverSignalling > 0)
                {
                    return PriorityOverSignalling;
                }
                else
                {
                    return PriorityOverStunRequest;
                }
            }
	    }

        public long PriorityOverSignalling { get; set; }

        public long PriorityOverStunRequest { get; set; }

        private ProtocolType _protocolOverSignalling = ProtocolType.Unknown;
        private ProtocolType _protocolOverStunRequest = ProtocolType.Unknown;

        /// <summary>
        /// Same rule as Type: the STUN-learned protocol is used only while the signalled one is
        /// Unknown.
        /// </summary>
        public ProtocolType Protocol
        {
            get
            {
                if (ProtocolOverSignalling != ProtocolType.Unknown)
                {
                    return ProtocolOverSignalling;
                }
                else
                {
                    return ProtocolOverStunRequest;
                }
            }
        }

        public ProtocolType ProtocolOverSignalling
        {
            get
            {
                return _protocolOverSignalling;
            }
            set
            {
                _protocolOverSignalling = value;
            }
        }

        public ProtocolType ProtocolOverStunRequest
        {
            get
            {
                return _protocolOverStunRequest;
            }
            set
            {
                _protocolOverStunRequest = value;
            }
        }

        /// <summary>
        /// Set to Unknown in the constructor; only code in this assembly may change it.
        /// </summary>
        public ProtocolType RelayProtocol { get; internal set; }
        public long Preference { get; set; }

        /// <summary>
        /// Hashes type, mapped address, server address ('-' when absent) and protocol with SHA-1
        /// and keeps the first 32 hex characters, so candidates with the same four inputs get the
        /// same foundation. Any protocol other than Udp, including Unknown, is hashed as Tcp.
        /// </summary>
        internal static String GenerateLocalCandidateFoundation(CandidateType type, String mappedIPAddress, TransportAddress serverAddress, ProtocolType protocol)
        {
            var serverAddressData = "-";

            if (serverAddress != null && serverAddress.IPAddress != null)
            {
                serverAddressData = serverAddress.IPAddress;
            }

            return HashContextBase.Compute(HashType.Sha1, string.Format("{0}|{1}|{2}|{3}", new object[]
            {
                type.ToString(),
                mappedIPAddress,
                serverAddressData,
                protocol == ProtocolType.Udp ? "Udp" : "Tcp"
            }))
                .ToHexString()
                .Substring(0, 32);
        }

	    /// <summary>
        ///  Calculates a candidate priority to be used when generating ICE candidates.
	    /// </summary>
	    /// <param name="type">Type of candidate this is generating a priority for.</param>
	    /// <param name="localPreference">Arbitrary priority for the ICE candidate. Higher priorities mean candidate is preferred.</param>
	    /// <param name="component">Component to calculate priority for.</param>
	    /// <param name="protocol">Protocol to calculate priority for.</param>
	    public static long CalculatePriority(CandidateType type, long localPreference, Component component, ProtocolType protocol)
        {
            // Types without a case keep typePreference 0, the same rank as a TCP relay.
            byte typePreference = 0;
            int componentId = 0;

            switch (type)
            {
                case CandidateType.Host: 
                    typePreference = _hostTypePreference;
                    break;
                case CandidateType.PeerReflexive: 
                    typePreference = _peerReflexivePreference;
                    break;
                case CandidateType.ServerReflexive:
                    typePreference = _serverReflexivePreference;
                    break;
                case CandidateType.Relayed:
                    // A relay with Unknown protocol is ranked as UDP.
                    if (protocol == ProtocolType.Udp || protocol == ProtocolType.Unknown)
                    {
                        typePreference = _udpRelayPreference;
                    }
                    else
                    {
                        typePreference = _tcpRelayPreference;
                    }
                    break;
                default:
                    break;
            }

            // Only Rtp (1) and Rtcp (2) are mapped; any other component leaves componentId at 0,
            // and the range check below throws.
            switch (component)
            {
                case Component.Rtp:
                    componentId = 1;
                    break;
                case Component.Rtcp:
                    componentId = 2;
                    break;
                default:
                    break;
            }

            if (componentId < 1 || componentId > 256)
            {
                throw new Exception("ComponentId must be an integer from 1 to 256 inclusive.");
            }

            // 2 << 23 is 2^24, so the type preference fills the top part, the local preference is
            // shifted above the low 8 bits, and 256 minus the component id fills those 8 bits.
            // Example: host (126), local preference 65535, Rtp (1) gives 126*16777216 + 65535*256
            // + 255 = 2130706431.
            long priority = ((2 << 23) * typePreference + (1 << 8) * localPreference + (256 - componentId));

            // A negative sum, such as one from a negative local preference, is returned as Unset
            // (-1).
            return priority >= 0 ? priority : Unset;
        }

        /// <summary>
        /// Inverse of CalculatePriority for the same type, component and protocol. It has the same
        /// component check and throws the same way.
        /// </summary>
        public static int CalculateLocalPreference(CandidateType type, long priority, Component component, ProtocolType protocol)
        {
            byte typePreference = 0;
            int componentId = 0;

            switch (type)
            {
                case CandidateType.Host: 
                    typePreference = _hostTypePreference;
                    break;
                case CandidateType.PeerReflexive: 
                    typePreference = _peerReflexivePreference;
                    break;
                case CandidateType.ServerReflexive:
                    typePreference = _serverReflexivePreference;
                    break;
                case CandidateType.Relayed:
                    if (protocol == ProtocolType.Udp || protocol == ProtocolType.Unknown)
                    {
                        typePreference = _udpRelayPreference;
                    }
                    else
                    {
                        typePreference = _tcpRelayPreference;
                    }
                    break;
                default:
                    break;
            }

            switch (component)
            {
                case Component.Rtp:
                    componentId = 1;
                    break;
                case Component.Rtcp:
                    componentId = 2;
                    break;
                default:
                    break;
            }

            if (componentId < 1 || componentId > 256)
            {
                throw new Exception("ComponentId must be an integer from 1 to 256 inclusive.");
            }

            // Subtracts the type and component parts and divides by 256. For the example above,
            // (2130706431 - 2113929216 - 255) / 256 = 65535.
            int localPreference = (int)((priority - ((2 << 23) * typePreference + (256 - componentId))) / (1 << 8));
            
            // A negative result, as when the priority was built with a lower type preference, is
            // clamped to 0.
            return localPreference >= 0 ? localPreference : 0;
        }

        /// <summary>
        /// Exposes the possibly shared monitor so derived classes lock on the same object.
        /// </summary>
        protected Object Lock
	    {
            get { return _Lock; }
	    }

        public LocalCandidateState State
        {
            get
            {
                return _State;
            }

            // Takes the lock and raises OnStateChange with the current Error only when the value
            // actually changes, so handlers run while the lock is held.
            protected internal set
            {
                lock (_Lock)
                {
                    if (value != _State)
                    {
                        _State = value;

                        if (OnStateChange != null)
                        {
                            OnStateChange(_State, Error);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Error is stored before the state change so OnStateChange handlers receive it. The State
        /// setter locks the same monitor again, which C# monitors allow. A relayed candidate must
        /// be a LocalRelayedCandidate here, because it is cast to run its failure handling.
        /// </summary>
        internal void NotifyOfSocketError(Error error)
        {
            lock (_Lock)
            {
                Error = error;
                State = LocalCandidateState.Failed;
                if (Type == CandidateType.Relayed)
                {
                    ((LocalRelayedCandidate)this).ProcessDSMFailure();
                }
            }
        }

        /// <summary>
        /// Moves to Closed; like any state change, this raises OnStateChange only if the state was
        /// different.
        /// </summary>
        internal void Stop()
        {
            lock (_Lock)
            {
                State = LocalCandidateState.Closed;

            }
        }

        public Error Error { get; protected set; }

        internal event Action2<LocalCandidateState, Error> OnStateChange;

        internal virtual Action1<SendMessageArgs> DispatchStunMessage { get; set; }

        internal virtual Function3<DataBuffer, Candidate, TransportAddress, Error> DispatchApplicationData { get; set; }

        /// <summary>
        /// Writes the scheduler's invocation count into the message as a transmit-counter attribute
        /// before each send, so each retransmission carries its attempt number. item.State must be
        /// a SendMessageArgs.
        /// </summary>
        public void SendStunAndInsertAttemptMessage(ScheduledItem item)
        {
            VALMEBEX.BelneLio.Stun.Message message = ((SendMessageArgs)item.State).Message;

            int attempt = item.InvocationCount;

            message.SetTransactionTransmitCounter(new TransactionTransmitCounterAttribute(attempt));

            SendStunMessage(item);
        }

        public void SendStunMessage(ScheduledItem item)
        {
            SendMessageArgs args = ((SendMessageArgs)item.State);

            // it's possible the candidate was not ready when
            // the stun retransmission timer was fired last
            // and has transitioned to ready since then, no harm in
            // firing off an indication, even if the stun transaction
            // is still pending.
            if (State == LocalCandidateState.Ready || 
                (Type == CandidateType.Relayed && ((LocalRelayedCandidate)this).RelayState == LocalRelayedCandidateState.Closing))
            {
                SendStunMessage(args);
            }
        }

        /// <summary>
        /// Returns null both when the candidate is not Ready and when no dispatcher is assigned;
        /// otherwise it returns whatever the dispatcher returns. For a relayed candidate the TURN
        /// server address is passed along; for other types it is null.
        /// </summary>
        public Error Send(DataBuffer data, Candidate remoteCandidate)
        {
            if (State == LocalCandidateState.Ready)
            {
                TransportAddress relayAddress = Type == CandidateType.Relayed ? ((LocalRelayedCandidate)this).TurnServer : null;

                if (DispatchApplicationData != null)
                {
                    Log.Verbose(LogContext,
                        string.Format(
                            "Sending from {0} to {1} with relay address {2}",
                            ToString(),
                            remoteCandidate.ToString(),
                            relayAddress != null ? relayAddress.ToString() : "n/a"
                       ));

                    return DispatchApplicationData(data, remoteCandidate, relayAddress);
                }
                else
                {
                    Log.Error(LogContext, string.Format("Candidate {0} does not have send method assigned. Cannot send message.", ToString()));

                    return null;
                }
            }
            else
            {
                return null;
            }
        }

        /// <summary>
        /// Stamps the dispatch time before handing args to the dispatcher. Without a dispatcher
        /// nothing is sent, and any exception the dispatcher throws is logged and not rethrown.
        /// </summary>
        internal void SendStunMessage(SendMessageArgs args)
        {
            args.DispatchTimestamp = Scheduler.GetCurrentTime();

            if (DispatchStunMessage != null)
            {
                try
                {
                   DispatchStunMessage(args);
                }
                catch (Exception ex)
                {
                    Log.Error(LogContext, string.Format("IceLink candidate: Could not send stun message. {0}", ex.Message));
                }
            }
        }

        internal string Username { get; set; }

        internal string Password { get; set; }

        /// <summary>
        /// Marker value -1, used for an unset priority or related port.
        /// </summary>
        public static int Unset
        {
            get
            {
                return -1;
            }
        }

        /// <summary>
        /// Builds a new TransportAddress from the current IPAddress and Port on each read.
        /// </summary>
        public TransportAddress TransportAddress
        {
            get
            {
                return new TransportAddress(IPAddress, Port);
            }
        }

        public string IPAddress
        {
            get
            {
                return _IPAddress;
            }

            // Assigned values pass through SanitiseIpv6Address, so an IPv6 address whose '::'
            // hides a single group is stored expanded.
            internal set
            {
                _IPAddress = SanitiseIpv6Address(value);
            }
        }

        public int Port
        {
            get;
            private set;
        }

        public string RelatedIPAddress
        {
            get;
            private set;
        }

        public int RelatedPort
        {
            get;
            private set;
        }

        public Candidate(object lockObject, string foundation, ProtocolType protocol, string address, int port, CandidateType type) 
            : this(lockObject, foundation, protocol, address, port, type, null, Unset, null)
        {
        }

        public Candidate(object lockObject, string foundation, ProtocolType protocol, string address, int port, CandidateType type, LogContext context)
            : this(lockObject, foundation, protocol, address, port, type, null, Unset, context)
        {
        }

        public Candidate(object lockObject, string foundation, ProtocolType protocol, string address, int port, CandidateType type, string relatedIPAddress, int relatedPort)
            : this(lockObject, foundation, protocol, address, port, type, relatedIPAddress, relatedPort, null)
        {
        }

        /// <summary>
        /// Generates a new Id and picks the lock. For any type but PeerReflexive it stores
        /// foundation, type and protocol as signalled values; for a peer-reflexive candidate those
        /// arguments are dropped, and the values stay Unknown or null until the STUN-learned
        /// properties are set. The state starts Ready, and UpdateLogContext runs last because it
        /// copies the Id.
        /// </summary>
        public Candidate(object lockObject, string foundation, ProtocolType protocol, string address, int port, CandidateType type, string relatedIPAddress,
            int relatedPort, LogContext context)
        {
            Id = BelneLio.Utility.GenerateId();
            RelayProtocol = ProtocolType.Unknown;

            if (lockObject == null)
            {
                _Lock = new Object();
            }
            else
            {
                _Lock = lockObject;
            }

            if (type != CandidateType.PeerReflexive)
            {
                FoundationOverSignalling = foundation;
                TypeOverSignalling = type;
                ProtocolOverSignalling = protocol;
            }

            IPAddress = address;
            Port = port;
            RelatedIPAddress = relatedIPAddress;
            RelatedPort = relatedPort;
            State = LocalCandidateState.Ready;

            UpdateLogContext(context);
        }

        /// <summary>
        /// Copies another candidate's resolved foundation, protocol, type and priority into this
        /// candidate's signalled slots, so they now override anything learned from STUN.
        /// </summary>
        internal void SetSignalledProperties(Candidate signalledCandidate)
        {
            FoundationOverSignalling = signalledCandidate.Foundation;
            ProtocolOverSignalling = signalledCandidate.Protocol;
            TypeOverSignalling = signalledCandidate.Type;
            PriorityOverSignalling = signalledCandidate.Priority;
        }

        /// <summary>
        /// Expands '::' to ':0:' only for IPv6 text that splits into exactly 8 parts on ':', where
        /// '::' stands for one zero group. Example: 2001:db8:1:2:3:4::5 has 8 parts and becomes
        /// 2001:db8:1:2:3:4:0:5, while fe80::1 splits into 3 parts and is left unchanged.
        /// </summary>
        private static String SanitiseIpv6Address(string ipv6Address)
        {
            if (LocalNetwork.GetAddressType(ipv6Address) == AddressType.IPv6 &&
                ipv6Address.Split(':').Length == 8)
            {
                ipv6Address = ipv6Address.Replace("::", ":0:");
            }
            return ipv6Address;
        }

        public override string ToString()
        {
            return GenerateIpPortString(this.IPAddress, this.Port);
        }

        /// <summary>
        /// A null address gives '??:??'. An IPv6 address is sanitised and bracketed, as in
        /// [fe80::1]:5000, and any other address becomes address:port.
        /// </summary>
        internal static string GenerateIpPortString(string ip, int port)
        {
            if (ip == null)
            {
                return "??:??";
            }

            if (LocalNetwork.GetAddressType(ip) == AddressType.IPv6)
            {
                ip = '[' + SanitiseIpv6Address(ip) + ']';
            }

            return ip + ':' + port.ToString();
        }

        /// <summary>
        /// Two candidates are equal when IP address and port match, whatever their type or
        /// protocol. A non-Candidate argument makes the cast throw, which is caught and returns
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            try
            {
                Candidate c = (Candidate)obj;
                if (IPAddress == c.IPAddress && Port == c.Port)
                {
                    return true;
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        /// <summary>
        /// Any type without a branch, including Unknown, is written as host, and any protocol but
        /// Tcp is written as UDP.
        /// </summary>
        public Sdp.Ice.CandidateAttribute GenerateAttribute(int componentId)
        {
            string type = Sdp.Ice.CandidateType.Host;
            if (Type == CandidateType.PeerReflexive)
            {
                type = Sdp.Ice.CandidateType.PeerReflexive;
            }
            else if (Type == CandidateType.Relayed)
            {
                type = Sdp.Ice.CandidateType.Relayed;
            }
            else if (Type == CandidateType.ServerReflexive)
            {
                type = Sdp.Ice.CandidateType.ServerReflexive;
            }

            string protocol = Protocol == ProtocolType.Tcp ? Sdp.Ice.TransportProtocol.Tcp : Sdp.Ice.TransportProtocol.Udp;
            return new Sdp.Ice.CandidateAttribute(Foundation, Priority, IPAddress, Port, type, RelatedIPAddress, RelatedPort, protocol, componentId);
        }

        /// <summary>
        /// Accepts a non-negative priority or Unset and throws on any other negative value, or on a
        /// candidate type other than host, server reflexive, peer reflexive or relayed. A protocol
        /// equal to UDP ignoring case maps to Udp; anything else maps to Tcp. The priority is set
        /// as the signalled one after construction.
        /// </summary>
        public static Candidate FromSdpCandidateAttribute(object lockObject, Sdp.Ice.CandidateAttribute candidateAttribute, LogContext context)
        {
            long priority = candidateAttribute.Priority;
            if (priority < 0 && priority != Candidate.Unset)
            {
                throw new Exception("Invalid priority signaled for remote candidate.");
            }

            CandidateType type = CandidateType.Host;
            if (candidateAttribute.CandidateType == Sdp.Ice.CandidateType.PeerReflexive)
            {
                type = CandidateType.PeerReflexive;
            }
            else if (candidateAttribute.CandidateType == Sdp.Ice.CandidateType.ServerReflexive)
            {
                type = CandidateType.ServerReflexive;
            }
            else if (candidateAttribute.CandidateType == Sdp.Ice.CandidateType.Relayed)
            {
                type = CandidateType.Relayed;
            }
            else if (candidateAttribute.CandidateType != Sdp.Ice.CandidateType.Host)
            {
                throw new Exception("Only host, server reflexive, peer reflexive, and relayed candidates are supported by ICE.");
            }

            ProtocolType protocol = candidateAttribute.Protocol.ToLower().Equals(Sdp.Ice.TransportProtocol.Udp.ToLower()) ? ProtocolType.Udp : ProtocolType.Tcp;

            return new Candidate(lockObject, candidateAttribute.Foundation, protocol, candidateAttribute.ConnectionAddress, candidateAttribute.Port, type,
                candidateAttribute.RelatedAddress, candidateAttribute.RelatedPort, context) { PriorityOverSignalling = priority };
        }

        /// <summary>
        /// Wraps the SDP attribute for the given component together with the media line index and
        /// the relay and transport protocols.
        /// </summary>
        public VALMEBEX.BelneLio.Candidate ToCandidate(int componentId, int streamIndex)
        {
            return new VALMEBEX.BelneLio.Candidate()
            {
                SdpCandidateAttribute = GenerateAttribute(componentId), // name
                SdpMediaIndex = streamIndex, // mline index
                RelayProtocol = RelayProtocol, // turn
                Protocol = Protocol // tcp/udp
            };
        }

        /// <summary>
        /// Snapshot of the current values, stamped with the UTC time of the call.
        /// </summary>
        public CandidateStats GetStats()
        {
            return new CandidateStats()
            {
                Id = this.Id,
                Timestamp = DateTime.UtcNow,
                IPAddress = this.IPAddress,
                Port = this.Port,
                RelatedIPAddress = this.RelatedIPAddress,
                RelatedPort = this.RelatedPort,
                Priority = this.Priority,
                Protocol = this.Protocol,
                RelayProtocol = this.RelayProtocol,
                Type = this.Type
            };
        }

        /// <summary>
        /// Same values as GetStats, but with type and protocols as strings and no timestamp.
        /// </summary>
        public CandidateInfo GetInfo()
        {
            return new CandidateInfo()
            {
                Id = this.Id,
                IPAddress = this.IPAddress,
                Port = this.Port,
                RelatedIPAddress = this.RelatedIPAddress,
                RelatedPort = this.RelatedPort,
                Priority = this.Priority,
                Type = CandidateUtility.TypeToString(this.Type),
                Protocol = CandidateUtility.ProtocolTypeToString(this.Protocol),
                RelayProtocol = CandidateUtility.ProtocolTypeToString(this.RelayProtocol)
            };
        }
    }
}
