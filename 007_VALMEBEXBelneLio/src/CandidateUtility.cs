/*
 * Maps the protocol, candidate-type and pair-state enums to and from the text tokens used in the
 * stats JSON. The string-to-enum lookups are exact and case-sensitive. Input that matches no case
 * falls to a fixed result: Unknown for protocol and type, and New for pair state.
 */
namespace VALMEBEX.BelneLio
{
    public class CandidateUtility
    {

        /// <summary>
        /// Unknown and any unnamed enum value both give "unknown". ProtocolTypeFromString maps that
        /// back to Unknown, so the round trip stays stable.
        /// </summary>
        public static string ProtocolTypeToString(ProtocolType protocolType)
        {
            switch (protocolType)
            {
                case ProtocolType.Udp:
                    return "udp";
                case ProtocolType.Tcp:
                    return "tcp";
                case ProtocolType.Tls:
                    return "tls";
                case ProtocolType.Unknown:
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// "UDP", " udp" and null match no case, so they all give Unknown.
        /// </summary>
        public static ProtocolType ProtocolTypeFromString(string protocolTypeString)
        {
            switch (protocolTypeString)
            {
                case "udp":
                    return ProtocolType.Udp;
                case "tcp":
                    return ProtocolType.Tcp;
                case "tls":
                    return ProtocolType.Tls;
                default:
                    return ProtocolType.Unknown;
            }
        }
        /// <summary>
        /// The fallback is New, the same value CandidatePairStats starts with. An unrecognised
        /// token such as "frozen" therefore cannot be told apart from a real "new".
        /// </summary>
        public static CandidatePairState CandidatePairStateFromString(string stateString)
        {
            switch (stateString)
            {
                case "new":
                    return CandidatePairState.New;
                case "waiting":
                    return CandidatePairState.Waiting;
                case "inProgress":
                    return CandidatePairState.InProgress;
                case "succeeded":
                    return CandidatePairState.Succeeded;
                case "failed":
                    return CandidatePairState.Failed;
                case "closed":
                    return CandidatePairState.Closed;
                case "connectivityLost":
                    return CandidatePairState.ConnectivityLost;
                default:
                    return CandidatePairState.New;
            }
        }

        /// <summary>
        /// Unlike the other to-string methods here, an unnamed value gives null instead of a token.
        /// </summary>
        public static string CandidatePairStateToString(CandidatePairState state)
        {
            switch (state)
            {
                case CandidatePairState.New:
                    return "new";
                case CandidatePairState.Waiting:
                    return "waiting";
                case CandidatePairState.InProgress:
                    return "inProgress";
                case CandidatePairState.Succeeded:
                    return "succeeded";
                case CandidatePairState.Failed:
                    return "failed";
                case CandidatePairState.Closed:
                    return "closed";
                case CandidatePairState.ConnectivityLost:
                    return "connectivityLost";
                default:
                    return null;
            }
        }

        /// <summary>
        /// The short tokens srflx, prflx and relay map back through TypeFromString, and "unknown"
        /// maps back to Unknown.
        /// </summary>
        public static string TypeToString(CandidateType type)
        {
            switch (type)
            {
                case CandidateType.Host:
                    return "host";
                case CandidateType.ServerReflexive:
                    return "srflx";
                case CandidateType.Relayed:
                    return "relay";
                case CandidateType.PeerReflexive:
                    return "prflx";
                case CandidateType.Unknown:
                default:
                    return "unknown";
            }
        }

        public static CandidateType TypeFromString(string typeString)
        {
            switch (typeString)
            {
                case "host":
                    return CandidateType.Host;
                case "srflx":
                    return CandidateType.ServerReflexive;
                case "relay":
                    return CandidateType.Relayed;
                case "prflx":
                    return CandidateType.PeerReflexive;
                default:
                    return CandidateType.Unknown;
            }
        }        
    }
}
