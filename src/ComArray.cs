using System;
using System.Collections;
using System.Linq;

namespace WelteRa
{
    // Readers for the loosely typed arrays SolidWorks hands to add-ins
    internal static class ComArray
    {
        // Converts any enumerable of numbers to long[]; anything else gives an empty array.
        public static long[] ToLongs(object value)
        {
            // Convert.ToInt64 throws on items that are not numeric, and a null value yields an
            // empty array rather than an exception.
            return value is IEnumerable seq
                ? seq.Cast<object>().Select(item => Convert.ToInt64(item)).ToArray()
                : new long[0];
        }
    }
}
