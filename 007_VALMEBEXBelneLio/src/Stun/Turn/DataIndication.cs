namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A TURN data indication. This message defines indication transaction within a session.
	/// </summary>
	public class DataIndication : DataMessage
	{
		/// <summary>
		/// Constructs the object as is.
		/// </summary>
		public DataIndication()
			: base(MessageType.Indication, Message.GenerateTransactionId())
		{
		}
	}
}
