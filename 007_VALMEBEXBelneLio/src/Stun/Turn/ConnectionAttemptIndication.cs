namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A TURN Connection indication.
	/// </summary>
	public class ConnectionAttemptIndication : ConnectionAttemptMessage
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
