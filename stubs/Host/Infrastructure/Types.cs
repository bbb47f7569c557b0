// Stand-in for the host's data types and data channels (PrisaDex.MLInfrastructure.Types, .Interfaces).
namespace PrisaDex.MLInfrastructure.Types
{
    using System;

    public enum DataType
    {
        Double,
        Float,
        Integer,
        Boolean,
        String,
        DateTime,
        Time,
        Voltage,
        Current,
        Resistance,
        Frequency,
        Phase,
        MeasureMode,
        MeasureFunction,
        MeasurementResults,
        CalculatedValues,
        ResultsTab,
        Table,
        Chart,
        XAxis,
        YAxis,
    }

    public static class DataTypeExtensions
    {
        /// <summary>The .NET type that holds a value of this data type.</summary>
        public static Type ToType(this DataType dataType)
        {
            switch (dataType)
            {
                case DataType.Float:
                    return typeof(float);
                case DataType.Integer:
                    return typeof(int);
                case DataType.Boolean:
                    return typeof(bool);
                case DataType.String:
                    return typeof(string);
                case DataType.DateTime:
                    return typeof(DateTime);
                default:
                    return typeof(double);
            }
        }
    }
}

namespace MCSPlatformCommon.DataFeed
{
    using System;
    using System.ComponentModel;
    using PrisaDex.MLInfrastructure.Types;

    public interface IDataChannel : INotifyPropertyChanged
    {
        string ChannelName { get; }

        string Description { get; }

        DataType DataType { get; }

        bool IsActive { get; }

        double Value { get; }

        void UpdateCurrentValue(double newValue);

        void SetInactiveAndClearValue();
    }

    /// <summary>
    /// A named value published by a driver, refreshed while it is active. The value is a number for numeric channels
    /// and may be text or an enum member (e.g. a source's shape); through IDataChannel it reads as a number.
    /// </summary>
    public class DataChannel : Prism.Mvvm.BindableBase, IDataChannel
    {
        private object value = double.NaN;
        private bool isActive;

        public DataChannel(string ownerName, string channelName, string description, DataType dataType, double refreshIntervalInMs)
        {
            this.ChannelName = channelName;
            this.Description = description;
            this.DataType = dataType;
        }

        public string ChannelName { get; }

        public string Description { get; }

        public DataType DataType { get; }

        public bool IsDefault { get; set; }

        public bool IsActive
        {
            get => this.isActive;
            private set => this.SetProperty(ref this.isActive, value);
        }

        public object Value
        {
            get => this.value;
            private set => this.SetProperty(ref this.value, value);
        }

        double IDataChannel.Value => this.value is double number ? number : double.NaN;

        public void UpdateCurrentValue(double newValue) => this.UpdateCurrentValue((object)newValue);

        public void UpdateCurrentValue(object newValue)
        {
            this.Value = newValue;
            this.IsActive = true;
        }

        public void SetInactiveAndClearValue()
        {
            this.IsActive = false;
            this.Value = double.NaN;
        }
    }
}

namespace PrisaDex.MLInfrastructure.Interfaces
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using MCSPlatformCommon.DataFeed;

    /// <summary>Collects the data channels that drivers publish.</summary>
    public interface IDataFeedEngine
    {
        IReadOnlyCollection<IDataChannel> Channels { get; }

        void AddRange(IEnumerable<IDataChannel> channels);
    }

    /// <summary>A periodic timer (the host's runs on the UI dispatcher).</summary>
    public interface ITimer
    {
        TimeSpan Interval { get; set; }

        bool IsEnabled { get; }

        event EventHandler Tick;

        void Start();

        void Stop();
    }
}
