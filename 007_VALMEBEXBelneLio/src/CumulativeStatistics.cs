/*
 * Tracks a running count, maximum and mean of added values without storing them, and Reset returns
 * all three to zero.
 */
namespace VALMEBEX.BelneLio
{
    internal class CumulativeStatistics
    {
        private int _count;

        public double Average { get; private set; }

        public double Maximum { get; private set; }

        public int Count { get => _count; }

        public CumulativeStatistics()
        {
            Average = 0;
            Maximum = 0;
            _count = 0;
        }

        public void Add(double value)
        {
            // Count is incremented first, so the mean update divides by the new count; adding 2, 4
            // and 9 gives averages 2, 3 and 5.
            _count++;

            // The first sample always becomes the maximum, so a negative first value isn't held
            // below the initial zero.
            if (Count == 1 || value > Maximum)
            {
                Maximum = value;
            }

            // use "Welford's Method" to prevent losing precision over time
            Average += ((value - Average) / Count);
        }

        public void Reset()
        {
            Average = 0;
            Maximum = 0;
            _count = 0;
        }
    }
}
