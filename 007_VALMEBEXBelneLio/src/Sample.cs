/*
 * Holds one pushed value with its square, position and the minimum and maximum passed in by the
 * caller; Xy multiplies position by value as long so it cannot overflow int.
 */
namespace VALMEBEX.BelneLio {
    internal class Sample {
		public int Value { get; private set; }
		public int Minimum { get; private set; }
		public int Maximum { get; private set; }
		public long Square { get; private set; }
		public long Xy { get; private set; }
		public int Position { get; private set; }

        public Sample(int value, int minimum, int maximum, long square, int position) {
			Value = value;
			Minimum = minimum;
			Maximum = maximum;
			Square = square;
			Position = position;
			Xy = position * (long)value;
		}
    }
}
