namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A TURN refresh request.
	/// </summary>
	public class RefreshRequest : RefreshMessage
	{
		/// <summary>
		/// Constructs the object as is.
		/// </summary>
		public RefreshRequest()
			: base(MessageType.Request, Message.GenerateTransactionId())
		{
		}
	}
}
