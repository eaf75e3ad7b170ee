namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A TURN Send indication.
	/// </summary>
	public class SendIndication : SendMessage
	{
		/// <summary>
		/// Constructs the object as is.
		/// </summary>
		public SendIndication()
			: base(MessageType.Indication, Message.GenerateTransactionId())
		{
		}
	}
}
