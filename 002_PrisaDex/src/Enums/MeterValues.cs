using System;
using PrisaDex.MLInfrastructure.Types;

namespace PrisaDex.Enums
{
    /// <summary>
    /// The value a DC electrical measurement step reads from its meter. The order is the order the
    /// editor offers them in, so Voltage comes before Current.
    /// </summary>
    public enum MeterValues
    {
        Voltage,
        Current,
        Resistance
    }

    public static class MeterValuesExtensions
    {
        /// <summary>
        /// The data type of the results column that holds the reading.
        /// </summary>
        public static DataType ToDataType(this MeterValues meterValue)
        {
            switch (meterValue)
            {
                case MeterValues.Voltage:
                    return DataType.Voltage;
                case MeterValues.Current:
                    return DataType.Current;
                case MeterValues.Resistance:
                    return DataType.Resistance;
                default:
                    throw new ArgumentOutOfRangeException(nameof(meterValue), meterValue, null);
            }
        }
    }
}
