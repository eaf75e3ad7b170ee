namespace VALMEBEX.BelneLio.Stun
{
	/// <summary>
	/// A STUN Binding request.
	/// </summary>
	public class BindingRequest : Message
	{
		public override int Method { get { return Message.BindingMethod; } }

		/// <summary>
		/// Each new request gets a fresh 12-byte transaction id from GenerateTransactionId.
		/// </summary>
		public BindingRequest()
			: base(MessageType.Request, Message.GenerateTransactionId())
		{
		}
	}
}
