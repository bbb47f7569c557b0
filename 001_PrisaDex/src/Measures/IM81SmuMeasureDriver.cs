using System;
using System.Collections.Generic;
using PrisaDex.Sources;
using MCSPlatformCommon.Communicators;
using MCSPlatformCommon.DataFeed;
using MCSPlatformCommon.Drivers;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.Measures
{
    /// <summary>
    /// Measure driver for the source-measure unit, which adds current range, sense mode and
    /// periodic query handling to a voltage measure.
    /// </summary>
    public interface IM81SmuMeasureDriver : IM81VoltageMeasureDriver
    {
        bool IsMonitorPaneSuspended { get; set; }

        MeasureFunction LastMeasureFunction { get; }

        bool MeasureAutoRangeEnabled { get; set; }

        bool LastMeasureAutoRangeEnabled { get; }

        double CurrentMeasureRange { get; set; }

        VoltageSenseMode VoltageMeasureSenseMode { get; set; }


        /// <summary>
        /// Data channels keyed by name.
        /// </summary>
        Dictionary<string, DataChannel> DataChannels { get; }

        void SetDataChannelsInactive();

        void SetHostCommunicator(IHostCommunicator hostCommunicator);

        void SetLastIdQueryResponse(string hostIdQueryResponse);

        /// <summary>
        /// Constant queries are registered apart from dynamic ones, so each set can be rebuilt on
        /// its own.
        /// </summary>
        void RegisterConstantPeriodicQueries(IScpiQueryBuilder constantQueryBuilder);

        void RegisterDynamicPeriodicQueries(IScpiQueryBuilder dynamicQueryBuilder);

        /// <summary>
        /// Builds the measure data channels; the readings show in the SMU source driver's pane.
        /// </summary>
        void AddToMonitorPane(IMonitorPaneTemplateService templateService);

        void CancelLongRunningProcesses();

        /// <summary>
        /// Completion is signalled by DisconnectionComplete.
        /// </summary>
        void Disconnect();

        /// <summary>
        /// Bubble up condition registers for top module processing.
        /// </summary>
        /// <param name="conditionRegister">0 - module operation condition register,
        /// 2 - voltage source operation condition register,
        /// 4 - current source operation condition register,
        /// 6 - measure operation condition register </param>
        void UpdateOperationCondition(int conditionRegister);
    }

    /// <summary>
    /// Lets the caller supply settings and simulator factories, so the driver can run without
    /// hardware.
    /// </summary>
    public interface IM81SmuMeasureDriverFactory
    {
        IM81SmuMeasureDriver Create(Func<M81SourceMeasureUnitSettings> settingsFactory, 
            Func<M81SourceSettingsBase, M81SourceMeasureUnitSimulator> simulatorFactory, 
            IDataFeedEngine dataFeedEngine,
            ILoggerFacade platformLogger);
    }
}
