namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Arguments for a TURN server authentication callback.
	/// </summary>
	public class TurnAuthArgs
	{
		/// <summary>
		/// Gets the username sent by the client.
		/// </summary>
		public string Username { get; private set; }

		/// <summary>
		/// Gets the realm sent by the client.
		/// </summary>
		public string Realm { get; private set; }

		/// <summary>
		/// Gets the operation being authenticated.
		/// </summary>
		public TurnAuthOperation Operation { get; private set; }

		/// <summary>
		/// Values are stored as given; nothing here is validated or normalised.
		/// </summary>
		public TurnAuthArgs(string username, string realm, TurnAuthOperation operation)
		{
			Username = username;
			Realm = realm;
			Operation = operation;
		}
	}
}
