namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A turn create permission request.
	/// </summary>
	public class CreatePermissionRequest : CreatePermissionMessage
	{
		/// <summary>
		/// Constructs the object as is.
		/// </summary>
		public CreatePermissionRequest()
			: base(MessageType.Request, Message.GenerateTransactionId())
		{
		}
	}
}
