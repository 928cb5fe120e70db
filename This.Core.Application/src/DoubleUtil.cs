using System;

namespace This
{
    /// <summary>
    /// Helper to get Double.Epsilon sorts of things.
    /// </summary>
    public static class DoubleUtil
    {
        /// <summary>
        /// The gap between 1.0 and the next larger double.
        /// </summary>
        internal const double DBL_EPSILON = 2.220446049250313e-16; /* smallest such that 1.0+DBL_EPSILON != 1.0 */

        /// <summary>
        /// Is the double greater than another one but not close to it?
        /// </summary>
        /// <param name="value1">The double to compare from.</param>
        /// <param name="value2">The double to compare to.</param>
        /// <returns>IIf value1 is greater than value2.</returns>
        public static bool GreaterThan(double value1, double value2)
        {
            // Values within AreClose's tolerance count as equal, so this is false even when value1
            // is slightly larger.
            return (value1 > value2) && (!AreClose(value1, value2));
        }

        /// <summary>
        /// Is the double less than another one but not close to it?
        /// </summary>
        /// <param name="value1">The double to compare from.</param>
        /// <param name="value2">The double to compare to.</param>
        /// <returns>IIf value1 is less than value2.</returns>
        public static bool LessThan(double value1, double value2)
        {
            return (value1 < value2) && (!AreClose(value1, value2));
        }

        /// <summary>
        /// Compares two doubles
        /// </summary>
        /// <param name="value1">The first double.</param>
        /// <param name="value2">The second double.</param>
        /// <returns>True iff the two are near.</returns>
        public static bool AreClose(double value1, double value2)
        {
            //in case they are Infinities (then epsilon check does not work)
            if (value1 == value2) return true;
            // This computes (|value1-value2| / (|value1| + |value2| + 10.0)) < DBL_EPSILON
            var eps = (Math.Abs(value1) + Math.Abs(value2) + 10.0)*DBL_EPSILON;
            // The tolerance grows with magnitude, and the +10 keeps a floor near zero. At 1e6 and
            // 1e6+1e-10, eps is about 4.4e-10, so the values count as close. At 0 and 1e-14, eps
            // is about 2.2e-15, so they do not.
            var delta = value1 - value2;
            // If either value is NaN, both comparisons are false, so NaN is never close to
            // anything, itself included.
            return (-eps < delta) && (eps > delta);
        }

        /// <summary>
        /// Returns whether or not a double is NaN.
        /// </summary>
        /// <param name="value">The double to evaluate.</param>
        /// <returns>True if the double is NaN.</returns>
        public static bool IsNaN(double value)
        {
            return double.IsNaN(value);
        }
    }
}
