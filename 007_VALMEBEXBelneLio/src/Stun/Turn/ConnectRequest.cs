namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A Turn connect request.
	/// </summary>
	public class ConnectRequest : ConnectMessage
	{
		/// <summary>
		/// Constructs the object as is.
		/// </summary>
		public ConnectRequest()
			: base(MessageType.Request, Message.GenerateTransactionId())
		{
		}
	}
}
