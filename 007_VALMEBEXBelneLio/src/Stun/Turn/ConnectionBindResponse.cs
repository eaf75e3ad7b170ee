using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A Turn ConnectionBind response.
	/// </summary>
	public class ConnectionBindResponse : ConnectionBindMessage
	{
		/// <summary>
		/// Constructs the object with the specified transaction ID and success state.
		/// </summary>
		/// <param name="transactionId">The transaction that the response is associated with.</param>
		/// <param name="success">A value indicating whether the response represents a success (true) or failure (false).</param>
		public ConnectionBindResponse(DataBuffer transactionId, Boolean success)
			: base((success ? MessageType.SuccessResponse : MessageType.ErrorResponse), transactionId)
		{
		}
	}
}
