/*
 * Adds doubles, treating each NaN as zero: Sum(1, NaN, 2) gives 3.
 */
using System.Linq;

namespace SharedFunctions
{
    public static class MathUtils
    {
        
        public static double Sum(params double[] values)
        {
            return (from s in values select double.IsNaN(s) ? 0.0 : s).Sum();
        }
    }
}
