// Stand-in for the SciChart library's IsNaN extension (SciChart.Core.Extensions).
namespace SciChart.Core.Extensions
{
    public static class DoubleExtensions
    {
        public static bool IsNaN(this double value) => double.IsNaN(value);
    }
}
