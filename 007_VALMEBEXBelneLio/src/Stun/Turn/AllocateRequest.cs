namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A turn allocate request.
	/// </summary>
	public class AllocateRequest : AllocateMessage
	{
		/// <summary>
		/// Constructs the object as is.
		/// </summary>
		public AllocateRequest()
			: base(MessageType.Request, Message.GenerateTransactionId())
		{
		}
	}
}
