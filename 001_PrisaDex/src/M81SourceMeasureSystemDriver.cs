using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Events;
using PrisaDex.MCSPlatform.Interfaces;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.Sources;
using PrisaDex.ViewModels;
using PrisaDex.Views;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Interfaces;
using MCSPlatformCommon.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Enums;
using PrisaDex.MLInfrastructure.Interfaces;
using PrisaDex.MLInfrastructure.PrismExtensions;
using PrisaDex.MLInfrastructure.Types;
using Newtonsoft.Json;
using Prism.Events;
using MCSPlatformCommon.Settings;

namespace PrisaDex
{
    [Scriptable]
    public class M81SourceMeasureSystemDriver : HostDriverBase, IWantAMeasurementResultsFactory
    {
        #region Public Fields

        /// <summary>
        /// The Help Target for the source gizmo driver.
        /// </summary>
        public const string HelpTarget = "M81SourceMeasureSystemDriverModule";
        public const int    NumberOfStreamColumnsSupported    = 10;
        public const int    FirmwareVersion16                 = 2022091600;
        public const int    SweepResetFirmwareVersion         = 2025080900;
        public const int    StreamStatusSamplingIntervalInMilliseconds = 50;
        public const int    NumberOfFetchColumnsSupported     = 25;

        #endregion Public Fields

        #region Private Fields

        private const string MonitorPaneHeader = "M81 Source/Measure System";
        private const double TransfersTimeInMilliseconds = 55.0;

        private readonly Func<M81SourceMeasureSystemSettings> settingsFactory;
        private readonly Func<M81SourceMeasureSystemSimulator> simulatorFactory;
        private readonly ILoggerFacade                         platformLogger;
        private readonly List<StreamDataItem>                  stagedStreamDataItems;
        private readonly List<StreamDataItem>                  currentStreamDataItems;
        private readonly ManualResetEventSlim                  updateRefreshResetEvent;
        private readonly Func<IScpiQueryBuilder>               queryBuilderFactory;
        private readonly IWaiter                               waiter;

        private object[]                           streamFixedData;
        private int                                streamRowSize;
        private CancellationTokenSource            cancellationTokenSource;
        private int?                               expectedStreamRows;
        private MeasurementResults                 measurementResults;
        private Func<string, bool, MeasurementResults> measurementResultsFactory;
        private string                             moduleStatusQuery;
        private bool                               lastIsStreamingResult;
        private DateTime                           lastStreamStatusCheckedTime;
        private bool                               lastStreamOverflowed;
        private IScpiQueryBuilder                  constantPeriodicQueries = null;
        private double                             multipleReadTimeoutInSeconds;
        private double?                            streamRelativeTimeIncrement;
        private int                                streamRelativeTimeCount;
        private Func<double, double>               transformationFunction;
        private string                             transformationColumnName;
        private int?                               transformationColumnIndex;

        private List<HostedDriverBase>             flattenedHostedDevices;

        #endregion Private Fields

        #region Public Constructors

        /// <summary>
        ///  Instantiates a <see cref="M81SourceMeasureSystemDriver"/>
        /// </summary>
        /// <param name="communicator"></param>
        /// <param name="globalExecutionService">Round robin execution method.</param>
        /// <param name="settingsFactory">A delegate that creates the shape shifting M81 settings tree</param>
        /// <param name="simulatorFactory">A delegate that creates the M81 simulator</param>
        public M81SourceMeasureSystemDriver(IScpiCommunicator communicator, 
            IGlobalExecutionService globalExecutionService, Func<M81SourceMeasureSystemSettings> settingsFactory,
            Func<M81SourceMeasureSystemSimulator> simulatorFactory, 
            Func<IScpiQueryBuilder> queryBuilderFactory, IEventAggregator eventAggregator, 
            ILoggerFacade platformLogger, IWaiter waiter)
            : base( communicator, globalExecutionService )
        {
            this.settingsFactory               = settingsFactory;
            this.simulatorFactory              = simulatorFactory;
            this.queryBuilderFactory           = queryBuilderFactory;
            this.platformLogger                = platformLogger;
            this.waiter                        = waiter;

            DriverName                         = "M81";
            Description                        = "PrisaDex M81 synchronous source/measure system";
            Version                            = Assembly.GetAssembly(GetType()).GetName().Version.ToString();

            cancellationTokenSource            = null;
            stagedStreamDataItems              = new List<StreamDataItem>();
            currentStreamDataItems             = new List<StreamDataItem>();
            updateRefreshResetEvent            = new ManualResetEventSlim(true);
            streamRelativeTimeIncrement        = null;
            streamRelativeTimeCount            = 0;
            lastStreamStatusCheckedTime        = DateTime.MinValue;

            eventAggregator
                .GetEvent<ExecutionStateChangedEvent>()
                .Subscribe( ExecutionStateChanged );
        }

        #endregion Public Constructors

        #region Public Properties

        public override string                 DriverName            { get; }
        public override string                 FriendlyName          => "PrisaDex M81";
        public          M81SourceMeasureSystemSimulator Simulator               { get; private set; }

        /// <summary>
        /// Establishes and terminates communication with the driver.
        /// </summary>
        /// <remarks>
        /// On connecting, a simulator is created when simulated, the stream is reset and the error queue is cleared.
        /// </remarks>        
        public override bool                   Connected { get => base.Connected;
            set
            {
                if( Connected == value )
                    return;
                base.Connected = value;

                if( Connected)
                {
                    Log( "Connected", Category.Info );
                    // The simulator must exist before ResetStream and ClearError, because both go
                    // to the simulator when simulated.
                    if( IsSimulated )
                    {
                        Simulator                          = simulatorFactory.Invoke();
                        Simulator.HostedDriverCollection   = HostedDevices;
                    }
                    ResetStream();
                    ClearError();
                    ApplySettings();
                    OnConnectedComplete();
                }
                else
                {
                    Log( "Disconnected", Category.Info );
                    Simulator = null;
                }
            }
        }

        /// <summary>
        /// Gets the firmware version of the instrument that this driver is connected to.
        /// </summary>
        public override int FirmwareVersion => GetXipFirmwareVersion();

        /// <summary>
        /// Sets the update rate for a stream.
        /// </summary>
        /// <remarks>
        /// This property sets or returns the update rate for a stream.
        /// </remarks>
        /// <returns>The configured update rate in Hertz</returns>
        [Scriptable]
        public double RateInHz
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated ? Simulator.RateInHz : Query<double>("TRAC:RATE?");
            }

            set
            {
                ThrowIfNotConnected();

                if ( IsSimulated )
                {
                    Simulator.RateInHz = value;
                    return;
                }

                Write(FormattableString.Invariant($"TRAC:RATE {value}"));
            }
        }

        /// <summary>
        /// Gets the number of data points currently stored in buffer.
        /// </summary>
        /// <remarks>
        /// This property returns the amount of data in buffer. Buffer should only be manipulated when the buffer stream is OFF.
        /// Use the Stream Status register to know when the buffer is OFF.
        /// </remarks> 
        [Scriptable]
        public int StreamDataCount
        {
            get
            {
                ThrowIfNotConnected();
                if( IsSimulated )
                {
                    // The simulated buffer length is in bytes or values, so it is divided by the
                    // row length to give a row count. A zero row length returns 0.
                    return Simulator.StreamingRowLength == 0 ? 0 : Simulator.BufferCurrentLength / Simulator.StreamingRowLength;
                }

                return Query<int>( "TRAC:DATA:COUN?" );

            }
        }

        /// <summary>
        /// Gets the current state of the digital input signals on the back panel. 
        /// </summary>
        /// <remarks>
        /// <code language="spi">
        /// :DIGital:IDATa?
        /// </code>
        /// </remarks>
        [Scriptable] public double  DigitalInput
        {
            get
            {
                ThrowIfNotConnected();

                return IsSimulated ? 
                                     Simulator.DigitalInput : 
                                     Query<double>("DIG:IDAT?");
            }
        }

        /// <summary>
        /// Gets and sets the value of the digital output signals on the back panel of the mainframe. 
        /// </summary>
        /// <remarks>
        /// The value ranges from 0 to 255.
        /// 
        /// <code language="spi">
        /// :DIGital:OSET
        /// :DIGital:OSET?
        /// </code>
        /// </remarks>
        ///<param name="value">Integer of bits: bit 1 LSB, bit 8 MSB</param>
        [Scriptable] public int     DigitalOutput
        {
            get
            {
                ThrowIfNotConnected();
                return IsSimulated ? 
                                     Simulator.DigitalOutput : 
                                     Query<int>("DIG:OSET?") ;
            }
            set
            {
                if( IsSimulated )
                {
                    Simulator.DigitalOutput = value;
                    return;
                }

                Write($"DIG:OSET {value}");
            }
        }       

        /// <summary>
        /// Gets the frequency of the AC power source of the M81.
        /// </summary>
        /// <remarks>
        /// :SYSTem:LFRequency?
        ///Sample return:  60
        /// </remarks>
        [Scriptable] public double  LineFrequency
        {
            get
            {
                ThrowIfNotConnected();
                return IsSimulated ? Simulator.LineFrequency : Query<double>("SYST:LFR?");
            }
        }

        /// <summary>
        /// Gets the error returned by the M81 instrument if the line frequency cannot be tracked.
        /// </summary>
        /// <remarks>
        /// <code language="spi">
        /// :SYSTem:LFRequency:ERRor?
        /// </code>
        /// </remarks>
        [Scriptable] public bool    LineFrequencyError
        {
            get
            {
                ThrowIfNotConnected();
                return IsSimulated ? Simulator.LineFrequencyError : ScpiUtilities.FromScpi(Query("SYST:LFR:ERR?"));
            }
        }

        /// <summary>
        /// Gets a value indicating whether the stream is currently running.
        /// </summary>
        [Scriptable]
        public bool      IsStreaming
        {
            get
            {
                ThrowIfNotConnected();
                UpdateModuleStatusIfItHasBeenTooLong();
                return lastIsStreamingResult;
            }
        }

        /// <summary>
        /// Gets a value indicating whether the buffer overflowed.
        /// </summary>
        [Scriptable]
        public bool      StreamOverflowed
        {
            get
            {
                ThrowIfNotConnected();
                UpdateModuleStatusIfItHasBeenTooLong();
                return lastStreamOverflowed;
            }
        }

        /// <summary>
        /// Enables (ON) or disables (OFF) initiating the source parameter sweep when the data stream starts.
        /// This allows coordinated sweeps of source output and data gathering in the same stream.
        /// </summary>
        /// <returns></returns>
        [Scriptable]
        public bool SweepInitiateOnStream
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess( M81SourceSweepApi.SweepBaseFirmwareVersion );

                return IsSimulated ? Simulator.SweepInitiateOnStream : ScpiUtilities.FromScpi(Query("SWE:INIT:TRAC?"));
            }
            set
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess( M81SourceSweepApi.SweepBaseFirmwareVersion );

                if( IsSimulated )
                {
                    Simulator.SweepInitiateOnStream = value;
                    return;
                }

                Write("SWE:INIT:TRAC " + ScpiUtilities.ToScpi(value));
            }
        }

        /// <summary>
        /// Indicates whether a multiple read operation is in progress
        /// </summary>
        [Scriptable]
        public bool MultipleReadRunning
        {
            get
            {
                ThrowIfNotConnected();
                ThrowIfVersionLess( 2023120600 );

                if ( IsSimulated ) return Simulator.ReadRunning;

                string readRunningString = Query(":READ:MULT:RUNN?");
                if (readRunningString == null)
                {
                    throw new NullReferenceException("Null response from :READ:MULT:RUNN?");
                }

                return ScpiUtilities.FromScpi(readRunningString);

            }
        }

        /// <summary>
        /// The timeout for ReadMultiple operations in seconds.  The default value is 0, indicating that the
        /// timeout value from the driver settings will be used.  This is intended for use in scripts.
        /// </summary>
        [Scriptable]
        public double MultipleReadTimeoutInSeconds
        {
            get
            {
                // A value of 0 or less falls back to the settings timeout. That value is then
                // cached until it is set again.
                if ( multipleReadTimeoutInSeconds <= 0.0 )
                {
                    M81SourceMeasureSystemSettings settings = ( M81SourceMeasureSystemSettings ) Settings;
                    multipleReadTimeoutInSeconds = settings.MultipleReadTimeoutInSeconds;
                }

                return multipleReadTimeoutInSeconds;
            }
            set => multipleReadTimeoutInSeconds = value;
        }


        public int        SourceChannelCount => GetChannelCount(true);
        public int        SenseChannelCount  => GetChannelCount(false);
        /// <summary>
        /// A query to run in the context of stream and operation status processing.
        /// </summary>
        public string ModuleStatusQuery
        {
            get
            {
                if ( moduleStatusQuery == null )
                {
                    BuildModuleStatusQuery();
                }
                return moduleStatusQuery;
            }
        }

        public object[]      StreamFixedData => streamFixedData;

        #endregion Public Properties

        #region Private Properties

        private M81SourceMeasureSystemSettings M81Settings => (M81SourceMeasureSystemSettings)Settings;

        #endregion Private Properties

        #region Public Methods

        /// <summary>
        /// Resets the active data stream.
        /// </summary>
        /// <remarks>
        /// This command will stop data collection and clear data from the stream.
        /// 
        /// Command: TRAC:RESet
        /// </remarks>
        [Scriptable]
        public void ResetStream()
        {
            ThrowIfNotConnected();

            expectedStreamRows = default;

            if ( IsSimulated )
            {
                Simulator.ResetStream();
                IsMonitorPaneSuspended = false;
                lastIsStreamingResult             = false;
                lastStreamOverflowed              = false;
                return;
            }

            Write("TRAC:RES");
            IsMonitorPaneSuspended = false;
            lastIsStreamingResult             = false;
            lastStreamOverflowed              = false;
        }

        /// <summary>
        /// Adds a source to the stream data collected
        /// </summary>
        /// <param name="sourceItem">The source (only sources are allowed as input) to be added to the stream data collected</param>
        /// <param name="channel">The source channel (1, 2, 3) of the data to be streamed</param>
        /// <returns>The name of the column added to the stream output</returns>
        /// <remarks>
        /// Use the function <see cref="CreateStream(double, string)"/> to start the data stream.
        /// </remarks>
        [Scriptable]
        public string AddSourceItem(M81Sources sourceItem, ushort channel) => AddStreamItem(sourceItem.GetDescription(),channel);
        
        /// <summary>
        /// Adds a measurement to the stream data collected
        /// </summary>
        /// <param name="measureItem">The measurement to be added to the stream data collected</param>
        /// <param name="channel">The source channel (1, 2, 3) of the data to be streamed</param>
        /// <returns>The name of the column added to the stream output</returns>
        /// <remarks>
        /// Use the function <see cref="CreateStream(double, string)"/> to start the data stream.
        /// </remarks>
        [Scriptable]
        public string AddMeasureItem(M81Measures measureItem, ushort channel) => AddStreamItem(measureItem.GetDescription(), channel);
        
        /// <summary>
        /// Clears all staged stream items that have previously been staged with AddSourceItem() and AddMeasureItem()
        /// </summary>
        [Scriptable]
        public void   ClearStreamItems() => stagedStreamDataItems.Clear();

        public string GetStagedStreamItems()
        {
            var dataItem = string.Empty;
            var separator = string.Empty;

            foreach (var stagedStreamDataItem in stagedStreamDataItems)
            {
                dataItem += $"{separator}{stagedStreamDataItem.DataItem},{stagedStreamDataItem.Channel}";
                separator = ",";
            }

            return dataItem;
        }

        /// <summary>
        /// Configures the data stream items and the data stream rate.
        /// </summary>
        /// <param name="rateInHz">The rate in Hertz at which the data stream items are read.</param>
        /// <param name="streamItems">A comma-separated list of data source/source channel pairs.  Each source channel must be a valid number (1,2,3)</param>
        /// <returns>The MeasurementResults object to hold all the data collected in the stream</returns>
        [Scriptable]
        public MeasurementResults CreateStream(double rateInHz, string streamItems)
        {

            ThrowIfNotConnected();
            stagedStreamDataItems.Clear();
            AddStreamItems(streamItems);
            return CreateStream(rateInHz);
        }

        /// <summary>
        /// Configures the data stream with the staged stream items and the data stream rate.
        /// </summary>
        /// <remarks>
        /// Assumes that any configuration of stream items has been made with the AddSourceItem() and AddMeasureItem()
        /// commands.
        /// </remarks>
        /// <returns>The MeasurementResults object to hold all the data collected in the stream</returns>
        /// <param name="rateInHz">The rate in Hertz at which the data stream items are read.</param>
        [Scriptable]
        public MeasurementResults CreateStream(double rateInHz)
        {
            // The transform and relative time from an earlier stream are cleared, so this overload
            // streams plain rows.
            ResetStreamParameters();
            if ( stagedStreamDataItems.Count == 0 )
            {
                throw new InvalidOperationException("No items in the stream.  You must add items with AddSourceItem() first.");
            }
            if ( stagedStreamDataItems.Count > NumberOfStreamColumnsSupported )
            {
                throw new InvalidOperationException($"{stagedStreamDataItems.Count} items are in the stream.  Only {NumberOfStreamColumnsSupported} data items are allowed in a stream");
            }

            ThrowIfNotConnected();
            // This overload has no custom columns, and its results come from the factory through
            // BuildMeasurementResults.
            streamFixedData = null;

            SetUpStagedStream(rateInHz);
            return BuildMeasurementResults();
        }

        /// <summary>
        /// Configures the data stream with the staged stream items and the data stream rate, and adds custom column data to each row.
        /// </summary>
        /// <remarks>
        /// Assumes that any configuration of stream items has been made with the AddSourceItem() and AddMeasureItem() commands.
        /// The custom column data are inserted at the beginning of each row of stream data.
        /// </remarks>
        /// <param name="rateInHz">The rate in Hertz at which the data stream items are read.</param>
        /// <param name="targetMeasurementResults">The <see cref="MeasurementResults"/> object where the stream items will be stored to.  It must
        /// hold the same number and type of columns as what is in the <paramref name="customColumnData"/> array, followed by the stream items</param>
        /// <param name="customColumnData">The custom column data to be inserted into each row of stream data gathered from the M81</param>
        [Scriptable]
        public void CreateStream(double rateInHz, MeasurementResults targetMeasurementResults, params object[] customColumnData)
        {
            ResetStreamParameters();

            if ( stagedStreamDataItems.Count == 0 )
            {
                throw new InvalidOperationException("No items in the stream.  You must add items with AddSourceItem() first.");
            }
            if ( stagedStreamDataItems.Count > NumberOfStreamColumnsSupported )
            {
                throw new InvalidOperationException($"{stagedStreamDataItems.Count} items are in the stream.  Only {NumberOfStreamColumnsSupported} data items are allowed in a stream");
            }

            ThrowIfNotConnected();
            // The custom values are inserted unchanged at the front of every row, so the target
            // results must have matching leading columns.
            streamFixedData = customColumnData;
            SetUpStagedStream(rateInHz);

            measurementResults = targetMeasurementResults;
        }

        /// <summary>
        /// Configures a data stream with elapsed time calculated from the <paramref name="relativeTimeIncrement"/>.
        /// </summary>
        /// <remarks>
        ///Elapsed time data is inserted at the beginning of each row.
        /// </remarks>
        /// <param name="targetMeasurementResults">The <see cref="MeasurementResults"/> object where the stream items will be stored to.</param>
        /// <param name="relativeTimeIncrement">Time in seconds between each row received from the instrument</param>
        [Scriptable]
        public void CreateStream(MeasurementResults targetMeasurementResults, double relativeTimeIncrement)
        {
            ResetStreamParameters();

            if ( targetMeasurementResults == null )
            {
                throw new ArgumentNullException(nameof(targetMeasurementResults));
            }
            if ( relativeTimeIncrement <= 0.0 )
            {
                throw new ArgumentException("Relative time increment must be greater than 0.");
            }
            if ( stagedStreamDataItems.Count == 0 )
            {
                throw new InvalidOperationException("No items in the stream.  You must add items with AddSourceItem() first.");
            }
            if ( stagedStreamDataItems.Count > NumberOfStreamColumnsSupported )
            {
                throw new InvalidOperationException($"{stagedStreamDataItems.Count} items are in the stream.  Only {NumberOfStreamColumnsSupported} data items are allowed in a stream");
            }

            ThrowIfNotConnected();
            streamFixedData = null;

            streamRelativeTimeIncrement = relativeTimeIncrement;
            streamRelativeTimeCount     = 0;

            // The rate is the inverse of the increment: 0.25 s gives 4 Hz.
            double rateInHz = 1.0 / relativeTimeIncrement;
            SetUpStagedStream(rateInHz);
            measurementResults = targetMeasurementResults;
        }

        
        /// <summary>
        /// Configures a data stream with elapsed time calculated from the <paramref name="relativeTimeIncrement"/>.  Additionally
        /// transforms a column in the streamed measurements with the function and column name provided.
        /// </summary>
        /// <remarks>
        /// Elapsed time data is inserted at the beginning of each row.
        /// </remarks>
        /// <param name="targetMeasurementResults">The <see cref="MeasurementResults"/> object where the stream items will be stored to.</param>
        /// <param name="relativeTimeIncrement">Time in seconds between each row received from the instrument</param>
        /// <param name="transformFunction">Function to transform each value in <paramref name="transformStreamColumnName"/> as it is stored.  This function will run once for every row received</param>
        /// <param name="transformStreamColumnName">Name of the stream column whose values are transformed</param>
        [Scriptable]
        public void CreateStream(MeasurementResults targetMeasurementResults, double relativeTimeIncrement, Func<double, double> transformFunction, string transformStreamColumnName)
        {
            ResetStreamParameters();

            if ( targetMeasurementResults == null )
            {
                throw new ArgumentNullException(nameof(targetMeasurementResults));
            }
            if ( relativeTimeIncrement <= 0.0 )
            {
                throw new ArgumentException("Relative time increment must be greater than 0.");
            }
            if ( transformFunction == null )
            {
                throw new ArgumentNullException(nameof(transformFunction));
            }
            if ( transformStreamColumnName == null )
            {
                throw new ArgumentNullException(nameof(transformStreamColumnName));
            }
            if ( stagedStreamDataItems.Count == 0 )
            {
                throw new InvalidOperationException("No items in the stream.  You must add items with AddSourceItem() first.");
            }
            if ( stagedStreamDataItems.Count > NumberOfStreamColumnsSupported )
            {
                throw new InvalidOperationException($"{stagedStreamDataItems.Count} items are in the stream.  Only {NumberOfStreamColumnsSupported} data items are allowed in a stream");
            }

            ThrowIfNotConnected();
            streamFixedData = null;

            streamRelativeTimeIncrement = relativeTimeIncrement;
            streamRelativeTimeCount     = 0;

            double rateInHz = 1.0 / relativeTimeIncrement;
            transformationFunction = transformFunction;
            transformationColumnName = transformStreamColumnName;

            SetUpStagedStream(rateInHz);
            measurementResults = targetMeasurementResults;
        }
        

         /// <summary>
        /// Begins the data stream that already has been configured with all the stream items and the rate
        /// </summary>
        /// <remarks>
        /// Assumes that ResetStream() and CreateStream have been called
        /// </remarks>
        [Scriptable]
        public void StartStream() => StartStream(0);
        
        /// <summary>
        /// Begins the data stream that already has been configured with all the stream items and the rate
        /// </summary>
        /// <remarks>
        /// Assumes that ResetStream() and CreateStream have been called
        /// </remarks>
        /// <param name="numberOfRows">The number of data points to run in the stream (For unlimited, enter 0)</param>
        [Scriptable]
        public void StartStream(int numberOfRows)
        {
            ThrowIfNotConnected();
            if ( currentStreamDataItems.Count == 0 )
            {
                throw new InvalidOperationException("No stream created.  You must create the stream with CreateStream() first.");
            }

            // A value of 0 or less starts an unlimited stream by leaving out the row count.
            string rowCountText = numberOfRows <= 0 ? string.Empty : $" {numberOfRows}";
            expectedStreamRows = numberOfRows > 0 ? ( int? ) numberOfRows : null;

            // The pane is suspended before starting so that periodic queries do not interleave
            // with stream reads.
            IsMonitorPaneSuspended = true;

            if( IsSimulated)
            {
                Simulator.StartStream(numberOfRows);
                ForceUpdateModuleStatus();
                return;
            }

            ClearError();
            Write($"TRAC:STAR{rowCountText}");
            // The pause gives the instrument time to report that the stream has started before the
            // status is forced to refresh.
            Thread.Sleep(StreamStatusSamplingIntervalInMilliseconds);
            CheckError();
            ForceUpdateModuleStatus();
        }

        /// <summary>
        /// Sets up the data stream, adds the desired stream items and the desired data rate, and starts the data stream.
        /// </summary>
        /// <remarks>
        /// Added to provide an all-in-one stream setup and start command.
        /// </remarks>
        /// <param name="rateInHz">The updates per second of the data source/measure items added</param>
        /// <param name="streamItems">A comma-separated list of data source/source channel pairs.  Each source channel must be a valid number (1,2,3)</param>
        /// <returns>The object that receives the stream data from the instrument.</returns>
        [Scriptable]
        public MeasurementResults StartStreamData(double rateInHz, string streamItems) => StartStreamData(rateInHz, 0, streamItems);
        
        /// <summary>
        /// Sets up the data stream with the staged stream items and the desired data rate, and starts the data stream.
        /// </summary>
        /// <remarks>
        /// Added to provide an all-in-one stream setup and start command.
        /// </remarks>
        /// <param name="rateInHz">The updates per second of the data source/measure items added</param>
        /// <example>StartStreamData(1)</example>
        /// <returns>The object that receives the stream data from the instrument.</returns>
        [Scriptable]
        public MeasurementResults StartStreamData(double rateInHz) => StartStreamData( rateInHz, 0);
        
        /// <summary>
        /// Sets up the data stream, adds the desired stream items and the desired data rate, and starts the data stream.
        /// </summary>
        /// <remarks>
        /// Added to provide an all-in-one stream setup and start command.
        /// This function performs the following:
        ///             CreateStream()
        ///             StartStream()
        /// </remarks>
        /// <param name="rateInHz">The updates per second of the data source/measure items added</param>
        /// <param name="numberOfRows">The number of rows to add to the data.  0 for unlimited</param>
        /// <param name="streamItems">A comma-separated list of data source/source channel pairs.  Each source channel must be a valid number (1,2,3)</param>
        /// <returns>The object that receives the stream data from the instrument.</returns>
        [Scriptable]
        public MeasurementResults StartStreamData(double rateInHz, int numberOfRows, string streamItems)
        {
            var streamData = CreateStream(rateInHz,streamItems);
            StartStream(numberOfRows);
            return streamData;
        }

        /// <summary>
        /// Sets up the data stream with the staged stream items and the desired data rate, and starts the data stream.
        /// </summary>
        /// <remarks>
        /// Added to provide an all-in-one stream setup and start command.
        /// This function performs the following:
        ///             CreateStream()
        ///             StartStream()
        /// </remarks>
        /// <param name="rateInHz">The updates per second of the data source/measure items added</param>
        /// <param name="numberOfRows">The number of rows to add to the data.  0 for unlimited</param>
        /// <example>StartStreamData(1, 0)</example>
        /// <returns>The object that receives the stream data from the instrument.</returns>

        [Scriptable]
        public MeasurementResults StartStreamData(double rateInHz, int numberOfRows)
        {
            var streamData = CreateStream(rateInHz);
            StartStream(numberOfRows);
            return streamData;
        }

        /// <summary>
        /// Gets the data collected in the stream assuming that the number of rows has been set.
        /// This function records rows and collects data until the desired number of rows has been achieved.
        /// Calls <see cref="StartStreamData(double,int)"/> and monitors the number of rows.
        /// </summary>
        /// <param name="rateInHz"></param>
        /// <param name="numberOfRows"></param>
        /// <param name="streamItems">A comma-separated list of data source/source channel pairs.  Each source channel must be a valid number (1,2,3)</param>
        /// <returns>The collected stream data from the instrument.</returns>
        [Scriptable]
        public MeasurementResults StreamData(double rateInHz, int numberOfRows, string streamItems)
        {
            ThrowIfNotConnected();

            if ( numberOfRows < 1 )
            {
                throw new InvalidOperationException("numberOfRows must be 1 or more");
            }

            stagedStreamDataItems.Clear();
            AddStreamItems(streamItems);
            return StreamData(rateInHz,numberOfRows);
        }

        /// <summary>
        /// Gets the data collected in the stream assuming that the number of rows has been set.
        /// This function records rows and collects data until the desired number of rows has been achieved.
        /// Calls <see cref="StartStreamData(double,int)"/> and monitors the number of rows.
        /// </summary>
        /// <param name="rateInHz"></param>
        /// <param name="numberOfRows"></param>
        /// <returns>The collected stream data from the instrument.</returns>
        [Scriptable]
        public MeasurementResults StreamData(double rateInHz, int numberOfRows)
        {
            ThrowIfNotConnected();

            if ( numberOfRows < 1 )
            {
                throw new InvalidOperationException("numberOfRows must be 1 or more");
            }

            cancellationTokenSource = new CancellationTokenSource();
            var cancellationToken   = cancellationTokenSource.Token;

            var streamData = StartStreamData(rateInHz, numberOfRows);

            Log($"Starting data stream task", Category.Debug);
            double numberOfSeconds = numberOfRows / rateInHz;

            // Data is read about every 20 samples. At 10 Hz that is every 2 s, and for 100 rows,
            // 10 s / 2 s gives 5 whole spans.
            TimeSpan delaySpan = TimeSpan.FromSeconds(20.0 / rateInHz);
            int wholeSpans     = ( int ) ( numberOfSeconds / delaySpan.TotalSeconds );

            Task task = Task.Factory.StartNew( () =>
            {
                var spans = 0;
                var span  = delaySpan;
                do
                {
                    //Last step gets longer delay
                    if ( spans++ == wholeSpans ) span = TimeSpan.FromMilliseconds( 500 );
                    Task.Delay( span, cancellationToken ).Wait( cancellationToken );
                    Log( $"=>Reading stream data after waiting {span.TotalMilliseconds}ms",Category.Debug );
                } while ( ReadStream() );
                Log( $"=>Stream task done", Category.Debug );

            }, cancellationToken );

            // The continuation releases the token source after the task ends, whether it
            // succeeded, failed or was cancelled.
            task.ContinueWith( _ =>
            {
                cancellationTokenSource.Dispose();
                cancellationTokenSource = default;
            } );
            // Waiting on the token makes cancellation throw OperationCanceledException here
            // instead of returning partial data.
            task.Wait( cancellationToken );

            Log("StreamData complete",Category.Info);
            if( task.Exception != null ) throw task.Exception.InnerExceptions.First();
            return streamData;
        }

        /// <summary>
        /// Reads the stream data.  The command is used for 2 purposes: to collect data from a stream and to detect the status of an active stream.
        /// </summary>
        /// <returns>Whether a stream is ongoing</returns>
        /// <remarks>
        /// The data are received with the command TRAC:DATA:ALL? as a base64 encoded block of binary values.
        /// </remarks>
        [Scriptable]
        public bool ReadStream()
        {
            ThrowIfNotConnected();

            string returnedBase64String;
            if( IsSimulated )
            {
                returnedBase64String = Simulator.GetAllStreamDataAsB64();
                waiter.WaitUntilWaitTimeElapsed( TransfersTimeInMilliseconds / 1000.0, CancellationToken.None);    // Simulates the transfer time
            }
            else
            {
                returnedBase64String = Query( "TRAC:DATA:ALL?" );                     // Returns nothing when streaming is off
            }

            // Convert.FromBase64String throws on null, so the query must return a string even when
            // streaming is off.
            var readBytes        = Convert.FromBase64String(returnedBase64String);
            DecodeStreamData( readBytes );
            // IsStreaming uses a cached status that is refreshed at most every 50 ms, so the last
            // data may come before streaming reads as stopped.
            return IsStreaming;
        }

        /// <summary>
        /// Performs a one-time data read operation from all configured data sources and measurements.
        /// </summary>
        /// <remarks>
        /// Reads back the items that have been staged through prior calls to <see cref="AddSourceItem"/> or <see cref="AddMeasureItem"/>
        /// </remarks>
        /// <returns>The values received, in the same order as the stream items added</returns>
        /// <exception cref="InvalidOperationException">Some required command was not issued before this one, <see cref="ThrowIfNoItemsInStream"/>, <see cref="ThrowIfTooManyItemsInStream"/></exception>
        [Scriptable]
        public object[] Fetch()
        {
            ThrowIfNotConnected();
            ThrowIfNoItemsInStream();
            ThrowIfTooManyItemsInStream();
            ClearError();

            string results;
            if( IsSimulated )
            {
                results = Simulator.SimulateMultipleFetch(stagedStreamDataItems);
            }
            else
            {
                var dataItem = GetStagedStreamItems();

                try
                {
                    results = Query( "FETC:MULT? " + dataItem ); 
                }
                catch (InstrumentCommunicationException)
                {
                    CheckError();
                    throw;
                }
            }

            CheckError();
            return ParseResultsToObjectArray(results);
        }

        /// <summary>
        /// Performs a one-time data read operation from the data sources and measurements supplied.
        /// </summary>
        /// <remarks>
        /// Reads back the items supplied in this function.
        /// </remarks>
        /// <param name="streamItems">A comma-separated list of data source/source channel pairs.  Each source channel must be a valid number (1,2,3)</param>
        /// <returns>The values received, in the same order as the stream items added</returns>
        /// <exception cref="InvalidOperationException">Some required command was not issued before this one, <see cref="ThrowIfNoItemsInStream"/>, <see cref="ThrowIfTooManyItemsInStream"/></exception>
        [Scriptable]
        public object[] Fetch(string streamItems)
        {
            ThrowIfNotConnected();
            stagedStreamDataItems.Clear();
            AddStreamItems(streamItems);
            return Fetch();
        }

        /// <summary>
        /// Performs a one-time data read operation from all configured data sources and measurements.
        /// </summary>
        /// <remarks>
        /// Reads back the items that have been staged through prior calls to <see cref="AddSourceItem"/> or <see cref="AddMeasureItem"/>
        /// </remarks>
        /// <returns>The values received, in the same order as the stream items added</returns>
        /// <exception cref="InvalidOperationException">Some required command was not issued before this one, <see cref="ThrowIfNoItemsInStream"/>, <see cref="ThrowIfTooManyItemsInStream"/></exception>
        [Scriptable]
        public object[] MultipleFetch() => Fetch();
        
        /// <summary>
        /// Performs a one-time data read operation from the data sources and measurements supplied.
        /// </summary>
        /// <remarks>
        /// Reads back the items supplied in this function.
        /// </remarks>
        /// <param name="streamItems">A comma-separated list of data source/source channel pairs.  Each source channel must be a valid number (1,2,3)</param>
        /// <returns>The values received, in the same order as the stream items added</returns>
        /// <exception cref="InvalidOperationException">Some required command was not issued before this one, <see cref="ThrowIfNoItemsInStream"/>, <see cref="ThrowIfTooManyItemsInStream"/></exception>
        [Scriptable]
        public object[] MultipleFetch(string streamItems) => Fetch(streamItems);

        /// <summary>
        /// Reads back the items that have been staged through prior calls to <see cref="AddSourceItem"/> or <see cref="AddMeasureItem"/>
        /// </summary>
        /// <returns>The values received, in the same order as the stream items added</returns>
        [Scriptable]
        public object[] MultipleRead()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess( FirmwareVersion16, nameof(MultipleRead) );
            ThrowIfNoItemsInStream();
            ThrowIfTooManyItemsInStream();
            ThrowIfItemsCannotBeUsedInRead();
            ClearError();

            string readResponse = null;
            if ( IsSimulated )
            {
                readResponse = Simulator.SimulateMultipleRead(stagedStreamDataItems);
            }
            else
            {
                var dataItem = GetStagedStreamItems();

                try
                {
                    // Older firmware has no non-blocking read, so those versions use a blocking
                    // READ:MULT? query.
                    if( FirmwareVersion < 2023120600 )
                        ReadDataSynchronous(dataItem);
                    else
                        return ReadDataAsynchronous();

                }
                catch (InstrumentCommunicationException)
                {
                    CheckError();
                    throw;
                }

            }

            CheckError();
            return ParseResultsToObjectArray(readResponse);

            // Local functions
            void ReadDataSynchronous(string stagedItemString)
            {
                readResponse = Query( "READ:MULT? " + stagedItemString );
            }

            object[] ReadDataAsynchronous()
            {
                // The polling delay starts at 10 ms, doubles on each pass and is capped at 100 ms:
                // 10, 20, 40, 80, 100, 100, and so on.
                int startDelay = NumberOfStreamColumnsSupported;
                // The deadline uses MultipleReadTimeoutInSeconds, which falls back to the settings
                // value when it is not positive.
                DateTime readTimeoutDateTime = DateTime.Now.AddSeconds(MultipleReadTimeoutInSeconds);

                try
                {
                    // This token source is shared with CancelLongRunningProcesses, so cancelling
                    // ends the wait and returns null instead of throwing a timeout.
                    cancellationTokenSource = new();
                    MultipleReadStart();

                    while ( DateTime.Now < readTimeoutDateTime && ! cancellationTokenSource.IsCancellationRequested )
                    {
                        // The read operation takes time.  Keep checking to see if it's finished
                        Thread.Sleep( startDelay );
                        if ( ! MultipleReadRunning )
                        {
                            return MultipleReadResult();
                        }

                        startDelay = Math.Min( startDelay * 2, 100 );
                    }

                    // The instrument read is aborted on both timeout and cancellation, before any
                    // result is returned.
                    MultipleReadAbort();

                    return cancellationTokenSource.IsCancellationRequested ?
                            ( object[] ) null :
                            throw new TimeoutException($"ReadMultiple timed out after {MultipleReadTimeoutInSeconds} seconds");
                }
                finally
                {
                    cancellationTokenSource?.Dispose();
                    cancellationTokenSource = null;
                }
            }
        }

        /// <summary>
        /// Performs a one-time data read operation from the data sources and measurements supplied.
        /// </summary>
        /// <remarks>
        /// Reads back the items supplied in this function.
        /// </remarks>
        /// <param name="streamItems">A comma-separated list of data source/source channel pairs.  Each source channel must be a valid number (1,2,3)</param>
        /// <returns>The values received, in the same order as the stream items added</returns>
        [Scriptable]
        public object[] MultipleRead( string streamItems )
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess( FirmwareVersion16, nameof(MultipleRead) );
            stagedStreamDataItems.Clear();
            AddStreamItems(streamItems);
            return MultipleRead();
        }

        /// <summary>
        /// Start a non-blocking multiple read operation.
        /// </summary>
        [Scriptable]
        public void MultipleReadStart()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess( 2023120600 );
            ThrowIfNoItemsInStream();
            ThrowIfTooManyItemsInStream();
            ThrowIfItemsCannotBeUsedInRead();
            
            if ( IsSimulated )
            {
                Simulator.ReadStart();
                return;
            }

            ClearError();
            var dataItem = GetStagedStreamItems();
            Write(":READ:MULT:STAR "+dataItem);
            CheckError();
        }

        /// <summary>
        /// Start a non-blocking multiple read operation of the items supplied.
        /// </summary>
        /// <remarks>
        /// Reads back the items supplied in this function.
        /// </remarks>
        /// <param name="streamItems">A comma-separated list of data source/source channel pairs.  Each source channel must be a valid number (1,2,3)</param>
        [Scriptable]
        public void MultipleReadStart(string streamItems)
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess( 2023120600 );
            stagedStreamDataItems.Clear();
            AddStreamItems(streamItems);
            MultipleReadStart();
        }

        /// <summary>
        /// Aborts the non-blocking multiple read operation that was started by <see cref="MultipleReadStart()"/>
        /// </summary>
        [Scriptable]
        public void MultipleReadAbort()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess(2023120600);
            if ( IsSimulated )
            {
                Simulator.ReadAbort();
                // The simulated abort returns before sending the instrument command.
                return;
            }

            Write( ":READ:MULT:ABOR" );
        }

        /// <summary>
        /// Gets the result of the <see cref="MultipleReadStart"/> operation
        /// </summary>
        /// <returns>The values received, in the same order as the stream items added</returns>
        [Scriptable]
        public object[] MultipleReadResult()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess(2023120600);

            string data;
            if ( IsSimulated )
            {
                if ( !Simulator.ReadStarted )
                {
                    throw new InvalidOperationException("The simulated M81 returned the following error codes:\n-231,\"Data questionable;No result available. READ:MULTIPLE has not been started.\"");
                }

                data = Simulator.SimulateMultipleRead(stagedStreamDataItems);
            }
            else
            {
                ClearError();
                // *OPC? is appended so the reply has two parts separated by ';'. A shorter reply
                // means no result was available, so errors are checked and null is returned.
                var result = Query(":READ:MULT:RES?;*OPC?").Split(new[] { ';' });
                if ( result.Length < 2 )
                {
                    CheckError();
                    return null;
                }

                data = result[0];
            }
            return ParseResultsToObjectArray(data);
        }

        /// <summary>
        /// Starts a configured sweep of the source.
        /// </summary>
        [Scriptable]
        public void SweepInitiate()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess( M81SourceSweepApi.SweepBaseFirmwareVersion );

            if( IsSimulated )
            {
                Simulator.SweepInitiate();
                return;
            }

            Write("SWE:INIT");
        }

        /// <summary>
        /// Aborts a sweep that is in process.
        /// </summary>
        [Scriptable]
        public void SweepAbort()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess( M81SourceSweepApi.SweepBaseFirmwareVersion );

            if( IsSimulated )
            {
                Simulator.SweepAbort();
                return;
            }

            Write("SWE:ABOR");
        }

        /// <summary>
        /// Resets the sweep.
        /// </summary>
        [Scriptable]
        public void SweepReset()
        {
            ThrowIfNotConnected();
            ThrowIfVersionLess( SweepResetFirmwareVersion );

            if( IsSimulated )
            {
                Simulator.SweepReset();
                return;
            }

            Write("SWE:RES");
        }

        /// <summary>
        /// Gets the current instrument error status messages.
        /// </summary>
        [Scriptable]
        public string GetErrors()
        {
            if( IsSimulated )
            {
                return string.Empty;
            }

            var results = Query( "SYST:ERR:ALL?" );
            // A reply starting with "0," is treated as an empty error queue.
            return results.StartsWith("0,") ? string.Empty : results;
        }

        public override InstrumentFinishOperation GetFinishOperation()
        {
            var finishOperation = new InstrumentFinishOperation( GetFinishOperationDescription(), DoFinishOperations) {
                InstrumentName  = Name,
                IsEnabled       = true
            };

            return finishOperation;
        }

        public override void Initialize( )
        {

            if ( VerifyModules( out var errors ) )
            {
                return;
            }

            // Disconnects before reporting mismatched modules, so a misconfigured instrument is
            // never left connected.
            Disconnect();

            throw new InvalidOperationException(errors);
        }

        public override void Disconnect()
        {
            base.Disconnect();
            // Periodic queries are rebuilt from the modules on the next connect.
            constantPeriodicQueries = null;
        }

        public void SetMeasurementResultsFactory( IMeasurementResultsFactory factory ) => this.measurementResultsFactory = factory.CreateMeasurementResults;
        public void ClearMeasurementResultsFactory() => this.measurementResultsFactory = null;

        #endregion Public Methods

        #region Protected Methods

        /// <inheritdoc />
        public override void AddToMonitorPane(IMonitorPaneTemplateService templateService)

        {
            var templateGuid = templateService.AddTemplate(this);

            MonitorPaneTemplate = templateService.GetTemplate(templateGuid);

            var viewModel = new M81SourceMeasureSystemDriverMonitorViewModel(this, MonitorPaneTemplate, platformLogger );
            var monitorView = new M81SourceMeasureSystemDriverMonitor(viewModel);

            MonitorPaneTemplate.Header              = "M81 Source/Measure System " + "(\"" + Name + "\")";

            MonitorPaneTemplate.EmbeddedView        = monitorView;
            MonitorPaneTemplate.ConnectionSwitchEnabled = true;

            MonitorPaneTemplate.ValueVisible            = false;

        }

        /// <inheritdoc />
        public override void AddToUtilities(IUtilityTemplateService templateService)
        {
        }

        public override void CancelLongRunningProcesses()
        {
            cancellationTokenSource?.Cancel();
        }

        public override DeviceSettings GetDefaultSettings() => settingsFactory.Invoke();

        #endregion Protected Methods

        #region Private Methods

        public void UpdateModuleStatus()
        {
            if( ! updateRefreshResetEvent.IsSet )
                return;

            UpdateModuleStatusHelper();
        }


        protected override bool  ValidateHostedDevices()
        {            
            // Modules addressed by channel must not share an address, and modules referenced by
            // name must not share a name.
            if( HostedDevices 
                .Where(hd => ! ((M81HostedSettings)hd.Settings.CurrentInterfaceSettings).IsReferencedByModuleName)
                .GroupBy( hd => ((M81ModuleBase)hd).ModuleScpiAddress )
                .Any(g => g.Count() > 1) )
            {
                throw new InvalidOperationException("Multiple modules cannot be connected to the same channel.");
            }

            if (HostedDevices
                .Where(hd => ((M81HostedSettings)hd.Settings.CurrentInterfaceSettings).IsReferencedByModuleName)
                .GroupBy(hd => ((M81HostedSettings)hd.Settings.CurrentInterfaceSettings).ModuleName)
                .Any(g => g.Count() > 1))
            {
                throw new InvalidOperationException("Multiple modules cannot share the same name.");
            }

            return true;
        }
        protected override void UpdateHostedDevicesConnectedState( bool connectedState )
        {
            base.UpdateHostedDevicesConnectedState(connectedState);

            if( ! connectedState)
                return;

            BuildModuleStatusQuery();
            RegisterConstantPeriodicUpdates();

            void RegisterConstantPeriodicUpdates()
            {
                constantPeriodicQueries = queryBuilderFactory();
                foreach ( var module in HostedDevices.Cast<M81ModuleBase>() )
                {
                    module.RegisterConstantPeriodicQueries( constantPeriodicQueries );
                }

            }

        }

        protected override void MeasurementHalted()
        {
            StopAnyStreamsInProgress();
            AbortAnySourceSweepsInProgress();

            base.MeasurementHalted();

            // Local functions
            void StopAnyStreamsInProgress()
            {
                // The cached streaming state is used here, so nothing is reset unless the last
                // status showed a stream running.
                if ( lastIsStreamingResult )
                {
                    ResetStream();
                }
            }

            void AbortAnySourceSweepsInProgress()
            {
                // Older firmware has no sweep commands, so sweep abort is skipped there.
                if( FirmwareVersion < M81SourceSweepApi.SweepBaseFirmwareVersion )
                {
                    return;
                }

                SweepAbort();
            }
        }

        private void DoFinishOperations( CancellationToken cancellationToken )
        {
            if(M81Settings.ResetStreamAtFinish)
            {
                ResetStream();
            }

            // Older firmware has no sweep commands, so sweep abort is skipped there.
            if( FirmwareVersion < M81SourceSweepApi.SweepBaseFirmwareVersion )
            {
                return;
            }

            if(M81Settings.AbortSweepAtFinish)
            {
                SweepAbort();
            }
        }

        private string GetFinishOperationDescription()
        {
            string finishOperationDescription = string.Empty;

            if(M81Settings.ResetStreamAtFinish)
                finishOperationDescription += "Stop data streaming";

            if( M81Settings.AbortSweepAtFinish)
            {
                if( ! string.IsNullOrEmpty(finishOperationDescription) )
                    finishOperationDescription += ", ";

                finishOperationDescription += $"Abort source parameter sweep (requires M81 firmware version: {M81SourceSweepApi.SweepBaseFirmwareVersion} or greater)";
            }

            if( string.IsNullOrEmpty(finishOperationDescription) )
                finishOperationDescription = "No changes to instrument";

            return finishOperationDescription;
        }

        /// <summary>
        /// Refreshes the module status if it has been too long since the last
        /// time the status was retrieved.
        /// </summary>
        private void UpdateModuleStatusIfItHasBeenTooLong()
        {
            if( (DateTime.Now - lastStreamStatusCheckedTime).TotalMilliseconds <= StreamStatusSamplingIntervalInMilliseconds )
            {
                return;
            }

            UpdateModuleStatusHelper();
        }

        /// <summary>
        /// Some instrument commands need a fresh module status after the command finishes.  For example, after
        /// the Start stream command is performed, the instrument may not have the stream status ready for immediate
        /// checking.  This will attempt to get module status first in order to guarantee fresh module status.
        /// </summary>
        private void ForceUpdateModuleStatus()
        {
            // Make sure that all updates have finished
            updateRefreshResetEvent.Wait( TimeSpan.FromSeconds(1.0) );
            // Now grab a fresh update
            UpdateModuleStatusHelper();
        }

        private void UpdateModuleStatusHelper()
        {
            // The event stays unset while a refresh runs. UpdateModuleStatus then skips instead of
            // overlapping, and ForceUpdateModuleStatus waits for the refresh to finish.
            updateRefreshResetEvent.Reset();

            try
            {
                FirstPassQueryStatusAndCondition();
                // Periodic queries are skipped while streaming, so only the status query competes
                // with stream reads.
                if( IsMonitorPaneSuspended )
                {
                    return;
                }

                SecondPassConstantPeriodicQueries();
                ThirdPassDynamicPeriodicQueries();
                FourthPassOtherUpdates();
            }
            catch ( ScpiErrorException )
            {
                Log( $"SCPI error during update module status.  Continuing", Category.Info );
            }
            catch( InvalidOperationException err )
            {
                Log( $"Invalid operation during update module status: {err}. Continuing", Category.Info );
            }
            // Catches port failures
            catch( InstrumentCommunicationException err )
            {
                MonitorPaneTemplate.ReportCommunicationsError(err);
            }
            finally
            {
                // Set in finally so that a failed refresh can never block later updates.
                updateRefreshResetEvent.Set();
            }

            // Local functions
            void FirstPassQueryStatusAndCondition()
            {
                Log( "##StatusQueryStart", Category.Debug );
                string[] statusResults;
                if( IsSimulated && Simulator != null )
                {
                    // The simulator fakes the reply as streaming, overflow, then zeros for the
                    // module conditions. Only the first two values come from the simulator.
                    statusResults = new[] { ScpiUtilities.ToScpi(Simulator.IsStreaming), ScpiUtilities.ToScpi(Simulator.BufferOverflow), "0", "0", "0", "0", "0", "0" };
                }
                else
                {
                    statusResults = Query( ModuleStatusQuery ).Split( new[] { ';' } );
                }

                int i = 0;
                // Parse the results
                if( statusResults.Length > i )
                {
                    var streamingResult = ScpiUtilities.FromScpi(statusResults[i++]);
                    // This timestamp limits how often IsStreaming and StreamOverflowed go to the
                    // instrument, at most once per StreamStatusSamplingIntervalInMilliseconds.
                    lastStreamStatusCheckedTime = DateTime.Now;
                    // The monitor pane is suspended only when the streaming state actually
                    // changes. While it is suspended, the later passes are skipped so the link
                    // stays free for stream reads.
                    if ( SetProperty(ref lastIsStreamingResult, streamingResult, nameof(IsStreaming)) )
                    {
                        IsMonitorPaneSuspended = lastIsStreamingResult;
                    }
                }
                else
                {
                    Log( $"{"Missing Status and Condition query response values:"} {string.Join(";", statusResults)} ",
                         Category.Warn );
                    return;
                }

                if( statusResults.Length > i )
                {
                    var overflowedResult = ScpiUtilities.FromScpi(statusResults[i++]);
                    SetProperty( ref lastStreamOverflowed, overflowedResult, nameof(StreamOverflowed) );
                }
                else
                {
                    Log( $"{"Missing Status and Condition query response values:"} {string.Join(";", statusResults)} ", Category.Warn );
                    return;
                }

                // Module conditions are parsed only when a value is present for every flattened
                // module, so the list must match the one that BuildModuleStatusQuery used to build
                // the query. One parse is done per module, in the same order the query was built.
                if( statusResults.Length > i + flattenedHostedDevices.Count - 1 )
                {
                    foreach ( var module in flattenedHostedDevices.Cast<M81ModuleBase>() )
                    {
                        var status = int.Parse(statusResults[i++]);
                        module.UpdateOperationCondition( status );
                    }
                }
                else
                {
                    Log( $"{"Missing Status and Condition query response values:"} {string.Join(";", statusResults)} ",
                         Category.Warn );
                }

                Log( "##Status query end", Category.Debug );
            }

            void SecondPassConstantPeriodicQueries()
            {
                if( IsSimulated && Simulator != null )
                {
                    constantPeriodicQueries.ExecuteSimulator();
                    return;
                }

                constantPeriodicQueries?.ExecuteQuery( Communicator );
            }

            void ThirdPassDynamicPeriodicQueries()
            {
                var dynamicPeriodicQueries = queryBuilderFactory();
                foreach ( var module in HostedDevices.Cast<M81ModuleBase>() )
                {
                    module.RegisterDynamicPeriodicQueries( dynamicPeriodicQueries );
                }

                // Ending with *OPC? means the batched query always has a reply to wait for, even
                // when no module registers a query.
                dynamicPeriodicQueries.RegisterQuery( "*OPC?", _ => { }, () => { } );

                if( IsSimulated && Simulator != null )
                {
                    dynamicPeriodicQueries.ExecuteSimulator();
                    return;
                }

                dynamicPeriodicQueries.ExecuteQuery( Communicator );
            }

            void FourthPassOtherUpdates()
            {
                foreach ( var module in HostedDevices.Cast<M81ModuleBase>() )
                {
                    module.DoAdditionalPeriodicUpdates();
                }
            }
        }

        /// <summary>
        /// The rate is set after the reset, because resetting stops the stream and clears its data.
        /// The stream items are captured into currentStreamDataItems so that restaging later does
        /// not change the decoding of the running stream.
        /// </summary>
        private void SetUpStagedStream(double rateInHz)
        {
            ClearError();
            ResetStream();
            RateInHz = rateInHz;

            if( IsSimulated)
            {
                Simulator.AddStreamItems(stagedStreamDataItems);
            }
            else
            {
                Write( "TRAC:FORM:ENCO B64" );
                Write( "TRAC:FORM:ELEM " + GetStagedStreamItems() );
                CheckError();
            }

            currentStreamDataItems.Clear();
            currentStreamDataItems.AddRange(stagedStreamDataItems);

            // The row size is the sum of the item byte sizes. DecodeStreamData uses it to check
            // that each received block is made of whole rows.
            streamRowSize = currentStreamDataItems.Sum(sdi => sdi.NumberOfBytes);
            // This must run after currentStreamDataItems is filled, because the column index is
            // taken from it.
            transformationColumnIndex = GetTransformationColumnIndex();
        }

        /// <summary>
        /// Checks to see if the necessary modules are the right type and in the right place and none are additional where
        /// they are not expected
        /// </summary>
        /// <param name="errors">If true, empty, otherwise the expected modules and their locations are listed</param>
        /// <returns></returns>
        private bool VerifyModules(out string errors )
        {

            if( IsSimulated)
            {
                errors = string.Empty;
                return true;
            }

            var foundModules                = GetAttachedModules();
            var expectedModules             = HostedDevices.Select( dev => dev.Settings ).ToList();

            bool ModulesMatch()
            {
                bool foundAllExpectedModules = true;
                int expectedModuleIndex = 0;
                for ( int expectedModulesIndex = 0; expectedModulesIndex < expectedModules.Count; expectedModulesIndex++ )
                {
                    // expectedModuleIndex only moves forward on a mismatch. Matched settings are
                    // removed, so what is left afterwards is exactly the missing modules. The loop
                    // counter is stepped back so it stays in line with the shrinking list.
                    var moduleSettings = ( M81HostedSettings ) expectedModules[expectedModuleIndex].CurrentInterfaceSettings;

                    bool foundModuleOnExpectedChannel = foundModules.TryGetValue( moduleSettings.SelectedChannelName, out var foundModuleName );
                    var expectedModuleModelNames = M81SettingsTypeToModelName.Lookup( expectedModules[expectedModuleIndex].GetType() );

                    if ( foundModuleOnExpectedChannel && expectedModuleModelNames.Contains( foundModuleName ) )
                    {
                        // Matched channels are removed so that what is left in foundModules are
                        // unexpected or misplaced modules for the error text.
                        foundModules.Remove( moduleSettings.SelectedChannelName );
                        expectedModules.RemoveAt( expectedModuleIndex );
                        expectedModulesIndex--;
                    }
                    else
                    {
                        foundAllExpectedModules = false;
                        expectedModuleIndex++;
                    }
                }

                return foundAllExpectedModules;
            }

            string BuildErrorText()
            {
                StringBuilder errorString                    = new StringBuilder();
                var         singleOrMultipleIssueMessageText = expectedModules.Count <= 1 ? string.Empty : "s";

                errorString.AppendLine("The actual module configuration of the M81 '"+Name+"' does not match the expected configuration.  Correct the issue"+singleOrMultipleIssueMessageText+" below and try again:  ");
                

                // Are there wrong channel types attached?
                foreach (var foundModule in foundModules)
                {
                    BuildWrongChannelTypeErrors(foundModule, errorString);
                }

                // Are there missing modules?
                foreach ( var expectedModule in expectedModules )
                {
                    var expectedModelName = M81SettingsTypeToModelName.Lookup(expectedModule.GetType()).Single( dc => ! dc.Contains( "Simulated" ) );
                    var m81Settings       = ( M81HostedSettings ) expectedModule.CurrentInterfaceSettings;

                    errorString.AppendLine();
                    errorString.AppendLine($"  • Missing {expectedModelName} '{expectedModule.Name}' on channel '{m81Settings.SelectedChannelName}'.");

                    // Check to see if it was connected to the wrong channel
                    if ( foundModules.ContainsValue( expectedModelName ) )
                    {
                        var foundChannel = foundModules.First( pair => pair.Value == expectedModelName ).Key;

                        errorString.AppendLine(
                            $"       Possible match found on channel '{foundChannel}'"
                        );
                    }
                }
                return errorString.ToString();
            }

            void BuildWrongChannelTypeErrors( KeyValuePair<string, string> foundModule, StringBuilder stringBuilder )
            {
                // A source-only module on a Measure channel, or a measure-only module on a Source
                // channel, counts as a wrong type. Any model name not listed here throws.
                bool hasTypeMismatch = foundModule.Value switch
                {
                    "BCS-10" or "VS-10" => foundModule.Key.StartsWith("Measure"),

                    "VM-10" or "CM-10" => foundModule.Key.StartsWith("Source"),

                    "BNC Adapter" or "SMU-10" => false,

                    _ => throw new NotImplementedException("Missing module type")
                };

                if ( ! hasTypeMismatch )
                    return;

                stringBuilder.AppendLine();
                stringBuilder.AppendLine($"  • A {foundModule.Value} module is attached to '{foundModule.Key}' which is not correct.");

            }

            bool modulesMatch = ModulesMatch();
            errors = modulesMatch ? string.Empty : BuildErrorText(); 
            return modulesMatch;
        }

        private Dictionary<string, string> GetAttachedModules()
        {
            var         senseCount = SenseChannelCount;
            var         sourceCount = SourceChannelCount;

            string QueryChannels()
            {
                var sb         = new StringBuilder();
                var scpiName   = "SENS";
                var sourceType = senseCount;
                var separator = string.Empty;

                // Sense channels are queried first, then source channels. BuildModuleDictionary
                // reads the replies in the same order.
                for ( int j = 0; j < 2; j++ )
                {
                    for ( int i = 1; i <= sourceType; i++ )
                    {
                        sb.Append($"{separator}{scpiName}{i}:MOD?;");
                        separator = ":";
                    }
                    scpiName   = "SOUR";
                    sourceType = sourceCount;
                }

                var results = Query( sb.ToString() );
                return results;
            }

            Dictionary<string, string> BuildModuleDictionary(string response)
            {
                var nameChannelDictionary = new Dictionary<string, string>();

                // Empty entries are removed, so there must be exactly one non-empty name for each
                // channel. Otherwise the indices shift or overrun.
                var namesOrEmptyResults = response.Split(new char[] { ';', '"' }, StringSplitOptions.RemoveEmptyEntries);

                var suffix = ModuleType.Measure.ToString();
                var chanCount = senseCount;
                int namesOrEmptyResultsIndex = 0;
                for ( int j = 0; j < 2; j++ )
                {
                    for ( int i = 1; i <= chanCount; i++ )
                    {
                        string foundDeviceName = namesOrEmptyResults[namesOrEmptyResultsIndex++];

                        if( foundDeviceName != "Nothing Connected")
                        {
                            nameChannelDictionary.Add($"{suffix} {i}",foundDeviceName);
                        }
                    }
                    suffix = ModuleType.Source.ToString();
                    chanCount = sourceCount;
                }

                return nameChannelDictionary;
            }

            var responseString             = QueryChannels();
            var nameChannelDictionary_temp = BuildModuleDictionary( responseString );
            return nameChannelDictionary_temp;
        }

        private void ApplySettings()
        {

        }

        /// <summary>
        /// Values are taken in staged item order, one per item. A reply with fewer values than
        /// items throws IndexOutOfRangeException, and extra values are ignored.
        /// </summary>
        private object[] ParseResultsToObjectArray( string results )
        {
            // Convert from raw values to item data
            string[] parseResults = results.Split( new[] { ',' } );

            object[] parseObjects = new object[stagedStreamDataItems.Count];
            for ( int i = 0; i < stagedStreamDataItems.Count; i++ )
            {
                var item = stagedStreamDataItems[i].ToType(parseResults[i]);
                parseObjects[i] = item;
            }

            return parseObjects;
        }

        /// <summary>
        /// Channels outside 1 to 3 are rejected. Each name gets a unique suffix, so repeated items
        /// become separate columns.
        /// </summary>
        private string AddStreamItem( string item, ushort channel )
        {
            if ( channel is < 1 or > 3 )
            {
                throw new ArgumentOutOfRangeException(nameof(channel), "Channel must be 1, 2, or 3");
            }

            var streamData = new StreamDataItem(item, channel);
            streamData.ColumnName = GetUniqueColumnName(streamData.ColumnName);
            stagedStreamDataItems.Add(streamData);
            return streamData.ColumnName;
        }
        private void AddStreamItems(string streamItems)
        {
            // The list must hold item,channel pairs. Unlike AddStreamItem, this path does not
            // check the channel range or make column names unique. A channel that is not a number
            // throws from ushort.Parse.
            var streamItemsArray = streamItems.Split(new char[] { ',' });
            if ( streamItemsArray.Length % 2 != 0 )
            {
                throw new InvalidOperationException("Data source list must have pairs of data items and channels");
            }
            for ( int i = 0; i < streamItemsArray.Length; i += 2 )
            {
                var streamData = new StreamDataItem(streamItemsArray[i].Trim(), ushort.Parse(streamItemsArray[i + 1]));
                stagedStreamDataItems.Add(streamData);

            }
        }

        /// <summary>
        /// Every read must be a whole number of rows: streamRowSize is the byte sum of the current
        /// items, so 3 items of 8 bytes give 24 and a 50-byte block throws. An empty block
        /// (streaming off) passes and adds no rows. streamRowSize is 0 until a stream is set up,
        /// and then the modulo throws DivideByZeroException.
        /// </summary>
        private void DecodeStreamData(byte[] data)
        {
            if ( data.Length % streamRowSize != 0 )
            {
                throw new InvalidDataException("Data decode error");
            }

            // The capacity is only a hint. Because + binds tighter than ??, it works out as (count
            // + length) ?? 0, which is 0 whenever streamFixedData is null.
            var row = new List<object>(currentStreamDataItems.Count + streamFixedData?.Length ?? 0);

            int offset = 0;
            while ( offset < data.Length )
            {
                // Row layout is fixed: elapsed time first, then the fixed custom columns, then the
                // stream items in staged order. GetTransformationColumnIndex counts columns in
                // this same order, so both must change together.
                if ( streamRelativeTimeIncrement.HasValue )
                {
                    // Elapsed time is row count times increment, taken from the configured rate
                    // and not from instrument timestamps. With an increment of 0.1 the rows read
                    // 0, 0.1, 0.2, and so on, carried across successive ReadStream calls.
                    row.Add(streamRelativeTimeCount * streamRelativeTimeIncrement.Value);
                    streamRelativeTimeCount++;
                }

                if ( streamFixedData != null)
                {
                    row.AddRange( streamFixedData );
                }

                // ToType advances offset by each item's byte size, so the items must be decoded in
                // the order they were sent in TRAC:FORM:ELEM.
                row.AddRange(currentStreamDataItems.Select( sdi => sdi.ToType( data, ref offset  ) ));
                ProcessStreamDataRowTransformation();
                measurementResults.AddRow(row.ToArray());

                // Counts down the rows still expected from a bounded stream. The value is only
                // reset by ResetStream and StartStream.
                if( expectedStreamRows.HasValue ) expectedStreamRows--;

                // One list is reused for every row. AddRow receives a ToArray copy, so clearing it
                // here does not touch rows already stored.
                row.Clear();
            }

            void ProcessStreamDataRowTransformation()
            {
                if ( ! transformationColumnIndex.HasValue ) return;
                double       originalValue;

                // Values that are not doubles are left unchanged. The index was already checked to
                // point at a Double column when it was computed.
                var streamValue = row[transformationColumnIndex.Value];

                if ( streamValue is double rawDouble)
                {
                    originalValue = rawDouble;
                }
                else
                {
                    return;
                }

                var transformedValue = transformationFunction(originalValue);
                row[transformationColumnIndex.Value] = transformedValue;
            }
        }


        /// <summary>
        /// Returns the absolute row index of the transformed column, or null when no transform is
        /// set or the named column is missing or not a Double. This must run after
        /// currentStreamDataItems, streamFixedData and streamRelativeTimeIncrement are set for the
        /// new stream.
        /// </summary>
        private int? GetTransformationColumnIndex()
        {
            if ( transformationFunction == null || string.IsNullOrEmpty(transformationColumnName) )
            {
                return null;
            }

            int columnCount = 0;

            IncrementColumnCountIfTimeStampEnabled();
            AddStreamFixedDateColumnCount();

            return FindColumnIndex() switch
            {
                true => ( int? )columnCount,
                false => null
            };

            void IncrementColumnCountIfTimeStampEnabled()
            {
                if ( streamRelativeTimeIncrement.HasValue ) columnCount++;
            }
            void AddStreamFixedDateColumnCount()
            {
                if ( streamFixedData != null ) columnCount += streamFixedData.Length;
            }

            bool FindColumnIndex()
            {
                var targetColumnStreamDataItem =
                    currentStreamDataItems.FirstOrDefault(csd => csd.ColumnName == transformationColumnName);
                if ( targetColumnStreamDataItem == null ) return false;

                if ( targetColumnStreamDataItem.DataItemDataType != DataType.Double ) return false;

                // Example: with elapsed time on, two fixed columns and the target as the third
                // stream item, the index is 1 + 2 + 2 = 5.
                columnCount += currentStreamDataItems.IndexOf(targetColumnStreamDataItem);
                return true;
            }
        }

        private void ClearError()
        {
            if( IsSimulated)
            {
                return;
            }

            Write("SYST:ERR:CLE");
        }

        private void CheckError()
        {
            var error = GetErrors();
            if ( error != string.Empty )
            {
                throw new InvalidOperationException("The M81 returned the following error codes:\n" + error);
            }
        }

        private void BuildModuleStatusQuery()
        {
            // Build full status and operation condition query based on installed modules.
            var scpiStatusCommand  = new StringBuilder();
            scpiStatusCommand.Append("TRAC:ACT?");
            scpiStatusCommand.Append(";:TRAC:DATA:OVER?");

            // The flattened list includes the measure drivers of SMU modules whose measure channel
            // is enabled, so those drivers get their own condition entry.
            flattenedHostedDevices = FlattenHostedDevices();
            foreach ( var module in flattenedHostedDevices.Cast<M81ModuleBase>() )
            {
                // Every module needs a SCPI address here, otherwise the status query cannot be
                // built and connecting fails.
                if ( string.IsNullOrEmpty(module.ModuleScpiAddress) )
                {
                    throw new InvalidOperationException("Could not find a SCPI address for module " + module.Name);
                }
                scpiStatusCommand.Append(";:STAT:OPER:" + module.ModuleScpiAddress + ":COND?");
            }
            // The *OPC? at the end makes the concatenated query return a single reply. The reply
            // order is active, overflow, one condition per flattened module, then OPC.
            scpiStatusCommand.Append(";*OPC?");   // In order to make this query command be a single command, we need to add a query complete command

            moduleStatusQuery = scpiStatusCommand.ToString();
        }

        private List<HostedDriverBase> FlattenHostedDevices()
        {
            var flattenedHostedModules = new List<HostedDriverBase>();
            foreach( var hostedModule in HostedDevices)
            {
                flattenedHostedModules.Add( hostedModule );
                if( ((hostedModule is M81SourceMeasureUnitDriver sourceMeasureModule
                    && ((M81SourceMeasureUnitSettings)sourceMeasureModule.Settings).MeasureChannelEnabled)) )
                {
                    if( sourceMeasureModule.MeasureDriver is HostedDriverBase measureChannelHostedDriver )
                    {
                        flattenedHostedModules.Add( measureChannelHostedDriver );
                    }
                }
            }

            return flattenedHostedModules;
        }

        private string GetUniqueColumnName(string baseColumnName)
        {
            // The check is by prefix, so a name that only starts with the base also counts. With
            // two earlier "X" columns the new name is "X 3".
            int sameBaseColumnNameCount = stagedStreamDataItems.Count(sdi => sdi.ColumnName.StartsWith(baseColumnName));
            if ( sameBaseColumnNameCount == 0 )
            {
                return baseColumnName;
            }

            sameBaseColumnNameCount++;
            return $"{baseColumnName} {sameBaseColumnNameCount}";

        }

        private MeasurementResults BuildMeasurementResults()
        {
            var results         = $"{Name} data stream";
            // This throws if no factory has been set through SetMeasurementResultsFactory.
            measurementResults = measurementResultsFactory( results, true );

            foreach ( var streamData in currentStreamDataItems )
            {
                measurementResults.AddColumn( streamData.ColumnName, streamData.DataItemDataType);
            }

            return measurementResults;
        }

        private void ClearStreamState()
        {
            currentStreamDataItems.Clear();
            stagedStreamDataItems.Clear();
            streamFixedData     = null;
            measurementResults = null;
            streamRowSize                = 0;

            streamRelativeTimeIncrement = null;
            streamRelativeTimeCount     = 0;
        }

        private int GetChannelCount(bool source)
        {
            if( IsSimulated)
            {
                // The simulator always reports three channels of each kind.
                return 3;
            }

            var scpiName = source ? "SOUR" : "SENS";
            return Query<int>(scpiName + ":NCH?");
        }

        private void ExecutionStateChanged( LocalPayload<ExecStateChangedEventArgs> e)
        {
            if( e.Payload.ExecState == ExecState.Stop)
            {
                // When execution stops, all staged and current stream setup and the results target
                // are dropped, so later reads need a new CreateStream.
                ClearStreamState();
            }
        }

        private void Log( string message, Category category)
        {
            platformLogger.Log(DriverName + " (" + Name + "):  " + message, category);
        }
        
        private void ThrowIfNoItemsInStream()
        {
            if ( stagedStreamDataItems.Count <= 0 ) 
                throw new InvalidOperationException("There are no items in the stream.  Items must first be added with AddSourceItem().");
        }

        private void ThrowIfTooManyItemsInStream()
        {
            if ( stagedStreamDataItems.Count > NumberOfFetchColumnsSupported ) 
                throw new InvalidOperationException($"{stagedStreamDataItems.Count} items have been added.  Only {NumberOfFetchColumnsSupported} data items are allowed in a {nameof(this.Fetch)}()."); 
        }

        private void ThrowIfItemsCannotBeUsedInRead()
        {
            M81Measures [] supportedMeasures =[ M81Measures.DC, M81Measures.RMS, M81Measures.PPeak, M81Measures.NPeak, M81Measures.PeakToPeak, M81Measures.Range];
            // Names are padded to three characters and compared by prefix in upper case, so short
            // item names still match the supported measure descriptions.
            List<string> validStrings          = supportedMeasures.Select( v => v.GetDescription().ToUpperInvariant().PadRight( 3 ) ).ToList();
            var unsupportedItemNames = string.Join( ", ",
                                                   stagedStreamDataItems
                                                       .Where( sdi => validStrings.FirstOrDefault( vs => vs.StartsWith(sdi.DataItem.ToUpperInvariant().PadRight(3)) ) == null )
                                                       .Select( sdi => sdi.DataItem ) );
            if ( string.IsNullOrEmpty( unsupportedItemNames ) )
                return;

            throw new NotSupportedException($"The following items cannot be used in a read operation because they are not supported by the instrument firmware:  {unsupportedItemNames}");

        }

        private void ResetStreamParameters()
        {
            // Stream relative time
            streamRelativeTimeIncrement = null;
            streamRelativeTimeCount     = 0;

            transformationFunction = null;
            transformationColumnName = null;
            transformationColumnIndex = null;
        }

        #endregion Private Methods
    }


}
