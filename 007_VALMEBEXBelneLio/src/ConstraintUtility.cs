namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Helpers for media constraints, where -1 (numbers) or null (sizes) means "unconstrained".
    /// </summary>
    public static class ConstraintUtility
    {
        /// <summary>
        /// Gets the lower of two constraints, ignoring unconstrained (-1) values.
        /// </summary>
        public static int Min(int value1, int value2)
        {
            // A -1 on either side defers to the other value. Min(-1, 30) is 30, and Min(-1, -1)
            // stays -1, so two unconstrained inputs give an unconstrained result.
            if (value1 == -1)
            {
                return value2;
            }
            if (value2 == -1)
            {
                return value1;
            }
            return value1 < value2 ? value1 : value2;
        }

        /// <summary>
        /// Gets the lower of two constraints, ignoring unconstrained (-1) values.
        /// </summary>
        public static double Min(double value1, double value2)
        {
            // -1 is exact in a double, so the sentinel compares equal here. Any other negative
            // value, such as -0.5, counts as a real constraint and takes part in the comparison.
            if (value1 == -1)
            {
                return value2;
            }
            if (value2 == -1)
            {
                return value1;
            }
            return value1 < value2 ? value1 : value2;
        }

        /// <summary>
        /// Gets the smaller width and the smaller height of two constraints, ignoring unconstrained (null) values.
        /// </summary>
        public static Size Min(Size value1, Size value2)
        {
            // A null size is unconstrained in both dimensions, so the other size is returned as it
            // is.
            if (value1 == null)
            {
                return value2;
            }
            if (value2 == null)
            {
                return value1;
            }
            // Each dimension goes through the int overload, so a -1 width or height is ignored
            // separately. Min(640x-1, 320x480) gives 320x480.
            return new Size(Min(value1.Width, value2.Width), Min(value1.Height, value2.Height));
        }

        /// <summary>
        /// Gets the higher of two constraints (-1, unconstrained, is lower than any value).
        /// </summary>
        public static int Max(int value1, int value2)
        {
            // No sentinel check is needed because -1 is lower than any real value. Max(-1, 720) is
            // 720, and only two unconstrained inputs give -1.
            return value1 > value2 ? value1 : value2;
        }

        /// <summary>
        /// Gets the higher of two constraints (-1, unconstrained, is lower than any value).
        /// </summary>
        public static double Max(double value1, double value2)
        {
            // As with the int overload, -1 loses to any non-negative value. Max(-1, 29.97) is
            // 29.97.
            return value1 > value2 ? value1 : value2;
        }

        /// <summary>
        /// Gets the larger width and the larger height of two constraints, ignoring unconstrained (null) values.
        /// </summary>
        public static Size Max(Size value1, Size value2)
        {
            if (value1 == null)
            {
                return value2;
            }
            if (value2 == null)
            {
                return value1;
            }
            // Max(640x-1, 320x480) gives 640x480. A dimension stays -1 only when it is -1 on both
            // sides.
            return new Size(Max(value1.Width, value2.Width), Max(value1.Height, value2.Height));
        }

        /// <summary>
        /// Gets the first value unless it is unconstrained (-1), else the second.
        /// </summary>
        public static double Coalesce(double value1, double value2)
        {
            // Only -1 counts as unset. Coalesce(-1, 30) is 30, but Coalesce(0, 30) is 0.
            return value1 == -1 ? value2 : value1;
        }

        /// <summary>
        /// Gets the first value unless it is unconstrained (-1), else the second.
        /// </summary>
        public static int Coalesce(int value1, int value2)
        {
            return value1 == -1 ? value2 : value1;
        }

        /// <summary>
        /// Clamps a value to [min, max]; an unconstrained value stays unconstrained,
        /// and the minimum wins when the bounds conflict.
        /// </summary>
        public static int ClampMin(int value, int min, int max)
        {
            // An unconstrained value is returned as it is, even when bounds exist. Clamping never
            // turns -1 into one of the bounds.
            if (value == -1)
            {
                return value;
            }
            // The maximum is applied before the minimum, so when min exceeds max the minimum wins.
            // ClampMin(50, 20, 10) goes 50 to 10, then to 20.
            if (max != -1 && value > max)
            {
                value = max;
            }
            if (min != -1 && value < min)
            {
                value = min;
            }
            return value;
        }

        /// <summary>
        /// Clamps a value to [min, max]; an unconstrained value stays unconstrained,
        /// and the minimum wins when the bounds conflict.
        /// </summary>
        public static double ClampMin(double value, double min, double max)
        {
            if (value == -1)
            {
                return value;
            }
            // Same order as the int overload. A -1 bound is skipped, so ClampMin(45.0, -1, 30.0)
            // is 30.0.
            if (max != -1 && value > max)
            {
                value = max;
            }
            if (min != -1 && value < min)
            {
                value = min;
            }
            return value;
        }

        /// <summary>
        /// Clamps a size (width and height apart) to [min, max]; an unconstrained size stays unconstrained,
        /// and the minimum wins when the bounds conflict.
        /// </summary>
        public static Size ClampMin(Size value, Size min, Size max)
        {
            // A null size is unconstrained and stays null. The result is not a size filled with
            // -1.
            if (value == null)
            {
                return null;
            }
            // GetWidth and GetHeight turn a null bound into -1, so a missing min or max size
            // leaves that side unbounded in both dimensions.
            var width = ClampMin(value.Width, GetWidth(min), GetWidth(max));
            var height = ClampMin(value.Height, GetHeight(min), GetHeight(max));
            return new Size(width, height);
        }

        /// <summary>
        /// Determines whether a minimum exceeds a maximum (both constrained).
        /// </summary>
        public static bool OverConstrained(int min, int max)
        {
            // A -1 on either side means there is no conflict. OverConstrained(30, 15) is true, and
            // OverConstrained(30, -1) is false.
            return min != -1 && max != -1 && min > max;
        }

        /// <summary>
        /// Determines whether a minimum exceeds a maximum (both constrained).
        /// </summary>
        public static bool OverConstrained(double min, double max)
        {
            return min != -1 && max != -1 && min > max;
        }

        /// <summary>
        /// Determines whether a minimum size exceeds a maximum size in width or height (both constrained).
        /// </summary>
        public static bool OverConstrained(Size min, Size max)
        {
            // True if either dimension conflicts. A -1 in one dimension exempts only that
            // dimension, so a min of 640x-1 with a max of 320x-1 is still over-constrained.
            return min != null && max != null && (OverConstrained(min.Width, max.Width) || OverConstrained(min.Height, max.Height));
        }

        /// <summary>
        /// Gets the width of a size, or -1 if unconstrained (null).
        /// </summary>
        public static int GetWidth(Size size)
        {
            return size == null ? -1 : size.Width;
        }

        /// <summary>
        /// Gets the height of a size, or -1 if unconstrained (null).
        /// </summary>
        public static int GetHeight(Size size)
        {
            return size == null ? -1 : size.Height;
        }
    }
}
