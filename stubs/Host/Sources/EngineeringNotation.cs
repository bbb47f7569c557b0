// Stand-in for the host's engineering notation (PrisaDex.MLInfrastructure): the static form with options that the M81
// source monitor panes call. The options are taken and the value is written as the stand-in writes every value.
namespace PrisaDex.MLInfrastructure
{
    using System;

    public readonly partial struct EngineeringNotationWithUnitPrefix
    {
        [Flags]
        public enum OptionFlags
        {
            None = 0,
            EnsureMinimumMantissaPlusDecimal = 1 << 0,
            ExcludeSubUnitPrefixes = 1 << 1,
        }

        /// <summary>The value with an SI prefix, e.g. 1.234 k; append the units to its text.</summary>
        public static EngineeringNotationWithUnitPrefix ToEngineeringNotationWithUnitPrefix(double value, int significantDigits, OptionFlags options = OptionFlags.None, string supportedPrefixes = null)
        {
            return new EngineeringNotationWithUnitPrefix(value, significantDigits);
        }
    }
}
