namespace VALMEBEX.BelneLio {
	public class CharacterHolder {

		/// <summary>
		/// Gets and sets the value.
		/// </summary>
		public char Value { get; set; }

		/// <summary>
		/// Leaves Value at '\0', the default for char.
		/// </summary>
		public CharacterHolder() { }

		/// <summary>
		/// Any char is accepted, including '\0'.
		/// </summary>
		public CharacterHolder(char value) : this() {
			Value = value;
		}
	}
}
