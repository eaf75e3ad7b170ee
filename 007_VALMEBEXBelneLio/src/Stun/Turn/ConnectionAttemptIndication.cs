namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A TURN Connection indication.
	/// </summary>
	public class ConnectionAttemptIndication : DataMessage
	{
		/// <summary>
		/// Constructs the object as is.
		/// </summary>
		public ConnectionAttemptIndication()
			: base(MessageType.Indication, Message.GenerateTransactionId())
		{
		}
	}
}
