namespace VALMEBEX.BelneLio {
	public class LongHolder {

		/// <summary>
		/// Gets and sets the value.
		/// </summary>
		public long Value { get; set; }

		public LongHolder() { }

		public LongHolder(long value) : this() {
			Value = value;
		}
	}
}
