// Stand-in for the SciChart library's IsNaN extension (SciChart.Core.Extensions) and IndexOf extension
// (SciChart.Charting.Common.Extensions).
namespace SciChart.Core.Extensions
{
    public static class DoubleExtensions
    {
        public static bool IsNaN(this double value) => double.IsNaN(value);
    }
}

namespace SciChart.Charting.Common.Extensions
{
    using System.Collections.Generic;

    public static class EnumerableExtensions
    {
        /// <summary>The position of the first item equal to the value, or -1.</summary>
        public static int IndexOf<T>(this IEnumerable<T> enumerable, T value)
        {
            int index = 0;
            foreach (T item in enumerable)
            {
                if (EqualityComparer<T>.Default.Equals(item, value))
                {
                    return index;
                }

                index++;
            }

            return -1;
        }
    }
}
