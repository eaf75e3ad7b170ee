namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A turn channel bind request.
	/// </summary>
	public class ChannelBindRequest : ChannelBindMessage
	{
		/// <summary>
		/// Constructs the object as is.
		/// </summary>
		public ChannelBindRequest()
			: base(MessageType.Request, Message.GenerateTransactionId())
		{
		}
	}
}
