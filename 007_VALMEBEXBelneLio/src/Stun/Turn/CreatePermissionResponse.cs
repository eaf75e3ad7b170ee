using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A Turn CreatePermission response.
	/// </summary>
	public class CreatePermissionResponse : CreatePermissionMessage
	{
		/// <summary>
		/// Constructs the object with the specified transaction ID and success state.
		/// </summary>
		/// <param name="transactionId">The transaction that the response is associated with.</param>
		/// <param name="success">A value indicating whether the response represents a success (true) or failure (false).</param>
		public CreatePermissionResponse(DataBuffer transactionId, Boolean success)
			: base((success ? MessageType.SuccessResponse : MessageType.ErrorResponse), transactionId)
		{
		}
	}
}
