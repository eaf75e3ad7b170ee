using System.Text;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Identifiers of the objects a log line belongs to. Each object fills its own id and passes the context on.
	/// </summary>
	public class LogContext
	{
		public string Label { get; set; }

		public string ConnectionId { get; set; }

		public string ExternalConnectionId { get; set; }

		public string StreamId { get; set; }

		public string MediaSourceId { get; set; }

		public string MediaPipeId { get; set; }

		public string MediaDescriptionManagerId { get; set; }

		public string RtpTransportId { get; set; }

		public string RtpSenderId { get; set; }

		public string RtpReceiverId { get; set; }

		public string IceTransportId { get; set; }

		public string DtlsTransportId { get; set; }

		public string SctpTrasnportId { get; set; }

		public string BundleTransportId { get; set; }

		public string SocketManagerId { get; set; }

		public string CandidateId { get; set; }

		public string CandidatePairId { get; set; }

		public LogContext Clone()
		{
			return (LogContext)MemberwiseClone();
		}

		public override string ToString()
		{
			var sb = new StringBuilder();
			Append(sb, "label", Label);
			Append(sb, "connection", ConnectionId);
			Append(sb, "externalConnection", ExternalConnectionId);
			Append(sb, "stream", StreamId);
			Append(sb, "source", MediaSourceId);
			Append(sb, "pipe", MediaPipeId);
			Append(sb, "mdm", MediaDescriptionManagerId);
			Append(sb, "rtpTransport", RtpTransportId);
			Append(sb, "rtpSender", RtpSenderId);
			Append(sb, "rtpReceiver", RtpReceiverId);
			Append(sb, "iceTransport", IceTransportId);
			Append(sb, "dtlsTransport", DtlsTransportId);
			Append(sb, "sctpTransport", SctpTrasnportId);
			Append(sb, "bundleTransport", BundleTransportId);
			Append(sb, "socketManager", SocketManagerId);
			Append(sb, "candidate", CandidateId);
			Append(sb, "candidatePair", CandidatePairId);
			return sb.ToString();
		}

		private static void Append(StringBuilder sb, string name, string value)
		{
			if (value == null)
			{
				return;
			}
			if (sb.Length > 0)
			{
				sb.Append(' ');
			}
			sb.Append(name).Append('=').Append(value);
		}
	}
}
