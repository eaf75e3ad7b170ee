namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// The result of a TURN server authentication callback: either the user's password or the
	/// long-term key (MD5 of "username:realm:password").
	/// </summary>
	public class TurnAuthResult
	{
		/// <summary>
		/// Gets the password (null if the long-term key is given instead).
		/// </summary>
		public string Password { get; private set; }

		/// <summary>
		/// Gets the long-term key bytes (null if the password is given instead).
		/// </summary>
		public byte[] LongTermKeyBytes { get; private set; }

		/// <summary>
		/// Private, so results come only from the two factories, each of which sets one of the two
		/// values. TryAuthenticate uses Password whenever it is non-null.
		/// </summary>
		private TurnAuthResult()
		{ }

		/// <summary>
		/// Creates a result from the user's password.
		/// </summary>
		public static TurnAuthResult FromPassword(string password)
		{
			return new TurnAuthResult { Password = password };
		}

		/// <summary>
		/// Creates a result from the long-term key bytes.
		/// </summary>
		public static TurnAuthResult FromLongTermKeyBytes(byte[] longTermKeyBytes)
		{
			return new TurnAuthResult { LongTermKeyBytes = longTermKeyBytes };
		}
	}
}
