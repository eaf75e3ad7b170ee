namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A Turn connectionbind request.
	/// </summary>
	public class ConnectionBindRequest : ConnectionBindMessage
	{
		/// <summary>
		/// Constructs the object as is.
		/// </summary>
		public ConnectionBindRequest()
			: base(MessageType.Request, Message.GenerateTransactionId())
		{
		}
	}
}
