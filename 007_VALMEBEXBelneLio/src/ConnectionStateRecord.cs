/*
 * Holds one mutable snapshot of a connection: its state, two time fields, independent flags for
 * events seen, and an error text; the state's name is worked out from State on every read.
 */
namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A record of a state entered, or of a significant event seen, by a connection (see <see cref="ConnectionStateLedger"/>).
	/// </summary>
	public class ConnectionStateRecord
	{
		public ConnectionState State { get; set; }

		public string ConnectionStateString
		{
			get
			{
				switch (State)
				{
					case ConnectionState.New:
						return "New";
					case ConnectionState.Initializing:
						return "Initializing";
					case ConnectionState.Connecting:
						return "Connecting";
					case ConnectionState.Connected:
						return "Connected";
					case ConnectionState.Failing:
						return "Failing";
					case ConnectionState.Failed:
						return "Failed";
					case ConnectionState.Closing:
						return "Closing";
					case ConnectionState.Closed:
						return "Closed";
					// Any value outside the eight named members, such as a cast 0 (the enum starts
					// at 1), yields "Unknown" rather than a number.
					default:
						return "Unknown";
				}
			}
		}

		public System.DateTime DateTime { get; set; }
		/// <summary>
		/// Set separately from DateTime; nothing here keeps the two in step.
		/// </summary>
		public long TimeStamp { get; set; }

		public bool MediaIntent { get; set; }
		public bool Offer { get; set; }
		public bool Answer { get; set; }
		public bool Sent { get; set; }
		public bool FirstRemoteCandidateSignaled { get; set; }
		public bool FirstRemoteCandidateProcessed { get; set; }
		public bool FirstRemotePeerCandidateDiscovered { get; set; }
		public bool ActiveCandidatePairSet { get; set; }
		public bool ActiveCandidatePairUnset { get; set; }
		public bool DtlsConnecting { get; set; }
		public bool DtlsConnected { get; set; }
		public string Error { get; set; }
	}
}
