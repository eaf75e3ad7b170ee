using System;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents an ICE port range.
	/// </summary>
	public class IcePortRange {
		private int _Minimum;
		private int _Maximum;

		/// <summary>
		/// The minimum port value.
		/// </summary>
		public int Minimum {
			get { return _Minimum; }
		}

		/// <summary>
		/// The maximum port value.
		/// </summary>
		public int Maximum {
			get { return _Maximum; }
		}

		/// <summary>
		/// Initializes a new instance of the IcePortRange class.
		/// </summary>
		public IcePortRange()
			: this(49152) {
		}

		/// <summary>
		/// Initializes a new instance of the IcePortRange class given the minimum port value.
		/// </summary>
		/// <param name="minimum">A minimum port value.</param>
		public IcePortRange(int minimum)
			: this(minimum, 65535) {
		}

		/// <summary>
		/// Initializes a new instance of the IcePortRange class given a minimum and a maximum port value.
		/// </summary>
		/// <param name="minimum">A minimum port value.</param>
		/// <param name="maximum">A maximum port value.</param>
		public IcePortRange(int minimum, int maximum) {
			// Both bounds must lie within 1-65535 inclusive, checked before their order.
			if (minimum < 1 || minimum > 65535 || maximum < 1 || maximum > 65535) {
				throw new Exception(string.Format("Port values must be between 1 and 65535. Min: {0} Max: {1}", minimum.ToString(), maximum.ToString()));
			}
			// Equal bounds are accepted and give a range of a single port.
			if (minimum > maximum) {
				throw new Exception(string.Format("Maximum must be larger than minimum. Min: {0} Max: {1}", minimum.ToString(), maximum.ToString()));
			}

			_Minimum = minimum;
			_Maximum = maximum;
		}
	}
}
