namespace VALMEBEX.BelneLio.Stun
{
	/// <summary>
	/// A STUN Binding indication (keep-alive).
	/// </summary>
	public class BindingIndication : Message
	{
		public override int Method { get { return Message.BindingMethod; } }

		/// <summary>
		/// Each new indication gets a fresh 12-byte transaction id.
		/// </summary>
		public BindingIndication()
			: base(MessageType.Indication, Message.GenerateTransactionId())
		{
		}
	}
}
