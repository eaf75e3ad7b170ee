namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a set of ICE parameters used in authenticating a STUN message and establishing an ICE connection.
	/// </summary>
	public class IceParameters {
		/// <summary>
		/// The ICE username fragment.
		/// </summary>
		public string UsernameFragment { get; set; }

		/// <summary>
		/// The password of the ICE PWD attribute.
		/// </summary>
		public string Password { get; set; }

		public IceParameters(string usernameFragment, string password) {
			UsernameFragment = usernameFragment;
			Password = password;
		}

		internal bool Equals(IceParameters otherParameters) {
			var otherUsernameFragment = otherParameters == null ? null : otherParameters.UsernameFragment;
			var otherPassword = otherParameters == null ? null : otherParameters.Password;
			// True only when both username fragments and both passwords are non-null and equal by
			// ordinal comparison. A null argument, or nulls on both sides, gives false.
			if (UsernameFragment != null && otherUsernameFragment != null &&
			    Password != null && otherPassword != null &&
			    UsernameFragment == otherUsernameFragment &&
			    Password == otherPassword) {
				return true;
			}
			return false;
		}
	}
}
