using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A TURN refresh message. This message defines an refresh transaction within a Tutn session.
	/// </summary>
	public abstract class RefreshMessage : Message
	{
		/// <summary>
		/// The Refresh method value.
		/// </summary>
		public override Int32 Method { get { return Message.RefreshMethod; } }

		/// <summary>
		/// Constructs the object with the specified values.
		/// </summary>
		/// <param name="messageType">The type of message.</param>
		/// <param name="transactionId">The transaction ID, which should either be brand new, or the same as any previous message sent for this transaction.</param>
		public RefreshMessage(MessageType messageType, DataBuffer transactionId)
			: base(messageType, transactionId)
		{
		}
	}
}
