/*
 * Keeps an exponentially weighted running average of the values it is fed, counting the samples
 * processed; TestValue previews the next average without storing it.
 */
namespace VALMEBEX.BelneLio
{
	internal class SmoothingContext
	{
		public static double DefaultSmoothingFactor
		{
			get
			{
				return (7.0 / 8.0); // as used in Jacobson RTT algorithm (pt. 5)
			}
		}

		public double SmoothingFactor
		{
			get;
			set;
		}

		public double AverageValue
		{
			get;
			private set;
		}

		public long SampleCount
		{
			get;
			private set;
		}

		public SmoothingContext() :
			this(DefaultSmoothingFactor)
		{
		}

		public SmoothingContext(double smoothingFactor) :
			this(smoothingFactor, 0.0)
		{
		}

		public SmoothingContext(double smoothingFactor, double initialAverageValue)
		{
			SmoothingFactor = smoothingFactor;
			AverageValue = initialAverageValue;
			SampleCount = 0;
		}

		public double TestValue(double value)
		{
			return SmoothingFactor * AverageValue + (1.0 - SmoothingFactor) * value;
		}

		public void ProcessValue(double value)
		{
			SampleCount++;
			// With factor 0.875, average 0 and value 8, the new average is 0.875*0 + 0.125*8 =
			// 1.0; a larger factor makes the average react more slowly.
			AverageValue = SmoothingFactor * AverageValue + (1.0 - SmoothingFactor) * value;
		}

		public void Reset()
		{
			// Clears to 0.0, not to the initial average given to the constructor.
			AverageValue = 0.0;
			SampleCount = 0;
		}
	}
}
