// Stand-in for host parts the sequence steps use: unique ids (PrisaDex.MLInfrastructure.Services), the paste hook of
// the sequence editor (PrisaDex.MCSPlatform.Sequence.Interfaces), measure function units
// (PrisaDex.MLInfrastructure.Extensions) and the sweep direction of a source (MCSPlatformCommon.Drivers).
namespace PrisaDex.MLInfrastructure.Services
{
    using System.Collections.Generic;

    /// <summary>Hands out ids that are unique for each key within the program run: 1, 2, 3, ...</summary>
    public static class UniqueIdService
    {
        private static readonly Dictionary<string, int> LastIds = new Dictionary<string, int>();

        public static int GetNextId(string key)
        {
            lock (LastIds)
            {
                LastIds.TryGetValue(key, out int last);
                LastIds[key] = ++last;
                return last;
            }
        }
    }
}

namespace PrisaDex.MCSPlatform.Sequence.Interfaces
{
    /// <summary>A step that does something of its own when it is pasted into a sequence.</summary>
    public interface IClipboardAware
    {
        void OnNodePaste();
    }
}

namespace PrisaDex.MLInfrastructure.Extensions
{
    using System;
    using MCSPlatformCommon.Drivers;

    public static class MeasureFunctionExtensions
    {
        /// <summary>The unit a measure function's values are in, e.g. V.</summary>
        public static string ToUnitString(this MeasureFunction measureFunction)
        {
            switch (measureFunction)
            {
                case MeasureFunction.Voltage:
                    return "V";
                case MeasureFunction.Current:
                    return "A";
                case MeasureFunction.Resistance:
                    return "Ω";
                case MeasureFunction.Unknown:
                    return string.Empty;
                default:
                    throw new ArgumentOutOfRangeException(nameof(measureFunction), measureFunction, null);
            }
        }
    }
}

namespace MCSPlatformCommon.Drivers
{
    using System.ComponentModel;

    [PrisaDex.MLInfrastructure.Scriptable]
    public enum SweepDirection
    {
        [Description("Forward")]
        Forward,
        [Description("Reverse")]
        Reverse,
    }
}
