using System;

namespace VALMEBEX.BelneLio.Stun
{
	/// <summary>
	/// A STUN Binding success or error response.
	/// </summary>
	public class BindingResponse : Message
	{
		public override int Method { get { return Message.BindingMethod; } }

		/// <summary>
		/// Uses the given transaction id, which must be 12 bytes. success chooses between the
		/// success and error response classes.
		/// </summary>
		public BindingResponse(DataBuffer transactionId, bool success)
			: base(success ? MessageType.SuccessResponse : MessageType.ErrorResponse, transactionId)
		{
		}
	}
}
