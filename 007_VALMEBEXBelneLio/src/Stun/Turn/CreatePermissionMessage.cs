using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A Turn create permission message.
	/// </summary>
	public abstract class CreatePermissionMessage : Message
	{
		/// <summary>
		/// The CreatePermission method value.
		/// </summary>
		public override Int32 Method { get { return Message.CreatePermissionMethod; } }

		/// <summary>
		/// Constructs the message with the specified values.
		/// </summary>
		/// <param name="messageType">The MessageType.</param>
		/// <param name="transactionId">The transactionId, which should either be brand new, or the same as any previous message sent for this transaction.</param>
		public CreatePermissionMessage(MessageType messageType, DataBuffer transactionId)
			: base(messageType, transactionId)
		{
		}
	}
}
