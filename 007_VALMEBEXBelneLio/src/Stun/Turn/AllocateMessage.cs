using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A Turn Allocation message. This message defines an Allcoate transaction within a Session.
	/// </summary>
	public abstract class AllocateMessage : Message
	{
		/// <summary>
		/// The Allocate method value.
		/// </summary>
		public override Int32 Method { get { return Message.AllocateMethod; } }

		/// <summary>
		/// Constructs the message with the specified values.
		/// </summary>
		/// <param name="messageType">The MessageType.</param>
		/// <param name="transactionId">The transactionId, which should either be brand new, or the same as any previous message sent for this transaction.</param>
		public AllocateMessage(MessageType messageType, DataBuffer transactionId)
			: base(messageType, transactionId)
		{
		}
	}
}
