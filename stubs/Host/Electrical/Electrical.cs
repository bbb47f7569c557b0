// Stand-in for the host contracts only the electrical measurements module uses (MCSPlatformCommon.Drivers,
// .Models, .Interfaces): the multimeter members its steps name, the source sweep parameter, the data types of a
// source mode, and the app-pack module registry a module lists itself in.
namespace MCSPlatformCommon.Drivers
{
    using System.ComponentModel;
    using PrisaDex.MLInfrastructure;
    using PrisaDex.MLInfrastructure.Types;

    /// <summary>A meter the script can set up and read.</summary>
    public interface IMultimeter : IMeter
    {
        MeasureFunction MeasureFunction { get; set; }

        /// <summary>Seconds a reading may take to settle.</summary>
        double SettleTimeout { get; set; }

        bool IsSettling { get; }

        /// <summary>A reading; the argument is the reading's timeout in milliseconds (0: the meter's own).</summary>
        double Read(int timeoutInMilliseconds);
    }

    /// <summary>What a source loop sweeps.</summary>
    [Scriptable]
    public enum SourceSweepParameter
    {
        [Description("Amplitude")]
        Amplitude,
        [Description("Frequency")]
        Frequency,
        [Description("Offset")]
        Offset,
    }

    public static class SourceModeExtensions
    {
        /// <summary>The data type of the value a source in this mode sets.</summary>
        public static DataType ToDataType(this SourceMode sourceMode) => sourceMode == SourceMode.Current ? DataType.Current : DataType.Voltage;

        /// <summary>The data type of the value measured across a source in this mode: voltage for a current source, current for a voltage source.</summary>
        public static DataType ToMeasurementModeDataType(this SourceMode sourceMode) => sourceMode == SourceMode.Current ? DataType.Voltage : DataType.Current;
    }
}

namespace MCSPlatformCommon.Models
{
    using System;
    using MCSPlatformCommon.Drivers;

    /// <summary>A module of an app pack as the host lists it.</summary>
    public class AppPackModuleInfo
    {
        public AppPackModuleInfo(string name, string version, string description, Type moduleType, DriverCategory category)
        {
            this.Name = name;
            this.Version = version;
            this.Description = description;
            this.ModuleType = moduleType;
            this.Category = category;
        }

        public string Name { get; }

        public string Version { get; }

        public string Description { get; }

        public Type ModuleType { get; }

        public DriverCategory Category { get; }
    }
}

namespace MCSPlatformCommon.Interfaces
{
    using MCSPlatformCommon.Models;

    public interface IAppPackModuleRegistry
    {
        void RegisterModule(AppPackModuleInfo moduleInfo);
    }
}

namespace PrisaDex.MCSPlatform.Host
{
    using System.Collections.Generic;
    using MCSPlatformCommon.Interfaces;
    using MCSPlatformCommon.Models;

    /// <summary>Keeps the app-pack modules that listed themselves.</summary>
    public sealed class AppPackModuleRegistry : IAppPackModuleRegistry
    {
        private readonly List<AppPackModuleInfo> modules = new List<AppPackModuleInfo>();

        public IReadOnlyList<AppPackModuleInfo> Modules => this.modules;

        public void RegisterModule(AppPackModuleInfo moduleInfo) => this.modules.Add(moduleInfo);
    }
}
