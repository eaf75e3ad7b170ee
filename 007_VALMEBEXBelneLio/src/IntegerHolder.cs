namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Mutable reference wrapper around an int. A new instance holds 0.
	/// </summary>
	public class IntegerHolder {

		/// <summary>
		/// Gets and sets the value.
		/// </summary>
		public int Value { get; set; }

		public IntegerHolder() { }

		public IntegerHolder(int value) : this() {
			Value = value;
		}
	}
}
