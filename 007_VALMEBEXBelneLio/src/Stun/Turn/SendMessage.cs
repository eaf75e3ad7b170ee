using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A TURN send message. This message defines a Send transaction within a TURN Session.
	/// </summary>
	public abstract class SendMessage : Message
	{
		/// <summary>
		/// The Send method value.
		/// </summary>
		public override Int32 Method { get { return Message.SendMethod; } }

		/// <summary>
		/// Constructs the object with the specified values.
		/// </summary>
		/// <param name="messageType">The type of message.</param>
		/// <param name="transactionId">The transaction ID, which should either be brand new, or the same as any previous message sent for this transaction.</param>
		public SendMessage(MessageType messageType, DataBuffer transactionId)
			: base(messageType, transactionId)
		{
		}
	}
}
