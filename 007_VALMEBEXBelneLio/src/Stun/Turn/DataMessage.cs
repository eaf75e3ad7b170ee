using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A TURN data message.
	/// </summary>
	public abstract class DataMessage : Message
	{
		/// <summary>
		/// The Data method value.
		/// </summary>
		public override Int32 Method { get { return Message.DataMethod; } }

		/// <summary>
		/// Constructs the object with the specified values.
		/// </summary>
		/// <param name="messageType">The type of message.</param>
		/// <param name="transactionId">The transaction ID, which should either be brand new, or the same as any previous message sent for this transaction.</param>
		public DataMessage(MessageType messageType, DataBuffer transactionId)
			: base(messageType, transactionId)
		{
		}
	}
}
