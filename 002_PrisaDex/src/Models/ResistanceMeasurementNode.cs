/*
 * Holds the settings for a DC resistance measurement and turns them into script text and
 * results-table definitions. The measurement sweeps a source amplitude, reads a meter at each
 * point and computes resistance, optionally averaging several samples and reversing polarity.
 * Property setters keep derived state current: validation, units, step size, title, time-estimate
 * flag and device metadata. BuildScript adds global results variables and an init subroutine
 * called at the start of Main, then a measurement subroutine whose parameters are the enclosing
 * loops' columns. The column order built in BuildMeasurementResultsMetadata must match the AddRow
 * argument order built by AssembleSubroutine and BuildCalculations.
 */
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Enums;
using MCSPlatformCommon.Models;
using PrisaDex.Models.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Extensions;
using PrisaDex.MLInfrastructure.Types;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Text;

namespace PrisaDex.Models
{
    /// <summary>
    /// Only the [DataMember] properties are persisted. DataContract deserialization does not run
    /// constructors or field initializers, so OnDeserialized at the end of the class restores the
    /// validator and the device metadata.
    /// </summary>
    [DataContract]
    public sealed class ResistanceMeasurementNode : NodeWithResults
    {
        #region Fields
        private const string TitleText = "DC Resistance Measurement";
        public const bool DefaultShowRawTable = true;
        /// <summary>
        /// The summary-table default is tied to the raw-table default, so both tables start shown
        /// and IsDefault expects both to be true.
        /// </summary>
        public const bool DefaultShowSummaryTable = DefaultShowRawTable;
        private const double DefaultSettleTimeout = 0.0;
        private const SourceMode DefaultMode = SourceMode.Current;
        private const bool DefaultSourceReversal = false;
        /// <summary>
        /// Also seeds LoopNumberOfPoints in the constructor and in IsDefault, so changing it moves
        /// both defaults.
        /// </summary>
        private const int DefaultNumberOfSamples = 5;
        private const double DefaultMeasurementTimeDelay = 0.0;
        private const SourceSweepSpacing DefaultLoopSpacing = SourceSweepSpacing.Linear;
        /// <summary>
        /// Not readonly because OnDeserialized has to recreate it after deserialization leaves it
        /// null.
        /// </summary>
        private ResistanceMeasurementNodeValidator validator = new ResistanceMeasurementNodeValidator();

        private SourceMode sourceMode;
        private double settleTimeout;
        private bool turnOffSourceAfterLoop;
        private bool sourceReversal;
        private bool averageSamples;
        /// <summary>
        /// Nullable so the value can be empty while being edited. A null makes lifted comparisons
        /// false, so OnDeserialized's "&lt; 2" test leaves averaging on when the count is null.
        /// </summary>
        private int? numberOfSamples;
        private double measurementTimeDelay;
        private SourceSweepSpacing loopSpacing;
        private int? loopNumberOfPoints;
        private bool loopRoundTrip;
        /// <summary>
        /// The amplitudes are in the source mode's units, amperes for current and volts for voltage
        /// (see UpdateUnits). The step size is derived from them in UpdateLinearStepSize and is not
        /// persisted.
        /// </summary>
        private double? amplitudeStartingValueInSourceModeUnits;
        private double? amplitudeEndingValueInSourceModeUnits;
        private double? amplitudeStepSizeInSourceModeUnits;
        private bool showRawDataTable;
        private bool showSummaryDataTable;
        /// <summary>
        /// Kept alongside the base property so the SourceMode setter can ask the service to rebuild
        /// metadata when the column units change.
        /// </summary>
        private IMeasurementResultsMetadataService measurementResultsMetadataService;
        /// <summary>
        /// Scratch state: BuildMeasurementResultsMetadata fills these and BuildInitSubroutine reads
        /// them, then sets them back to null.
        /// </summary>
        private MeasurementResultsMetadata rawMetadata;
        private MeasurementResultsMetadata summaryMetadata;
        private DeviceInfo sourceDevice;
        private DeviceInfo meterDevice;
        #endregion

        #region Constructor

        /// <summary>
        /// Fields are written directly instead of through the setters, so no validation, change
        /// notification or metadata rebuild runs here. The two Update calls at the end derive the
        /// remaining state. With the defaults the step is (0.08 − 0.01) / (5 − 1) = 0.0175 and the
        /// units are "A".
        /// </summary>
        public ResistanceMeasurementNode()
        {
            IsBranchNode = false;

            Icon = ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "MeasurementNode.png");
            Name = TitleText;

            sourceMode = DefaultMode;
            settleTimeout = DefaultSettleTimeout;
            loopSpacing = DefaultLoopSpacing;
            averageSamples = true;
            numberOfSamples = DefaultNumberOfSamples;
            loopNumberOfPoints = DefaultNumberOfSamples;
            loopRoundTrip = false;
            turnOffSourceAfterLoop = false;
            amplitudeStartingValueInSourceModeUnits = 0.01;
            amplitudeEndingValueInSourceModeUnits = 0.08;
            showRawDataTable = DefaultShowRawTable;
            showSummaryDataTable = DefaultShowSummaryTable;

            UpdateLinearStepSize();
            UpdateUnits();
        }
        #endregion

        #region Node Methods
        /// <summary>
        /// Returns false because each run adds many rows: one per sweep point, or one per sample
        /// when averaging.
        /// </summary>
        public override bool IsSingleRowMeasurement => false;

        /// <summary>
        /// Setter only: the reference is stored locally for the SourceMode setter and still passed
        /// on to the base class.
        /// </summary>
        public override IMeasurementResultsMetadataService MeasurementResultsMetadataService
        {
            set
            {
                measurementResultsMetadataService = value;
                base.MeasurementResultsMetadataService = value;
            }
        }

        /// <summary>
        /// Column id for the summary table, kept apart from Id, which the raw table's columns use.
        /// </summary>
        public string SummaryMeasurementResultsId => Id + " summary";

        /// <summary>
        /// True only when every user setting equals its constructor value. The amplitude checks use
        /// AreEqual with the literal 0.01 and 0.08, so those literals must stay in step with the
        /// constructor.
        /// </summary>
        public bool IsDefault =>
            SourceMode == DefaultMode && settleTimeout.AreEqual(DefaultSettleTimeout) && !sourceReversal
                && averageSamples && !turnOffSourceAfterLoop && numberOfSamples == DefaultNumberOfSamples
                && measurementTimeDelay.AreEqual(DefaultMeasurementTimeDelay) && !loopRoundTrip && loopSpacing == DefaultLoopSpacing
                && loopNumberOfPoints == DefaultNumberOfSamples && amplitudeStartingValueInSourceModeUnits.AreEqual(0.01)
                && amplitudeEndingValueInSourceModeUnits.AreEqual(0.08) && showRawDataTable && showSummaryDataTable;

        /// <summary>
        /// A value that Matches the current device is treated as the same device. It replaces the
        /// stored one only when that upgrades a missing Device to a resolved one, and it does so
        /// without rebuilding metadata, validating or raising a change. Any other value goes
        /// through the full update path.
        /// </summary>
        [DataMember]
        public DeviceInfo SelectedSource
        {
            get => sourceDevice;
            set
            {
                if (sourceDevice != null && sourceDevice.Matches(value))
                {
                    if (sourceDevice.Device == null && value.Device != null)
                        sourceDevice = value;

                    return;
                }

                sourceDevice = value;
                UpdateMetadata();
                ValidateModel();
                RaisePropertyChanged(nameof(SelectedSource));
            }
        }

        /// <summary>
        /// Follows the same matching rule as SelectedSource. A meter change also rebuilds
        /// DeviceMetadata, because the source and meter may be one instrument.
        /// </summary>
        [DataMember]
        public DeviceInfo SelectedMeter
        {
            get => meterDevice;
            set
            {
                if (meterDevice != null && meterDevice.Matches(value))
                {
                    if (meterDevice.Device == null && value.Device != null)
                        meterDevice = value;

                    return;
                }

                meterDevice = value;
                UpdateMetadata();
                ValidateModel();
                RaisePropertyChanged(nameof(SelectedMeter));
            }
        }

        /// <summary>
        /// A change of mode swaps which quantity is sourced and which is measured. That changes
        /// units and column names, so the units are refreshed and the metadata service rebuilds
        /// this script group's results metadata.
        /// </summary>
        [DataMember]
        public SourceMode SourceMode
        {
            [DebuggerStepThrough]
            get => sourceMode;
            set
            {
                if (SetProperty(ref sourceMode, value, nameof(SourceMode)))
                {
                    UpdateUnits();
                    ValidateModel();
                    measurementResultsMetadataService?.RebuildMetadata(ScriptGroupId);
                }
            }
        }

        /// <summary>
        /// Written into the script as the meter's SettleTimeout. A value above zero also makes
        /// BuildDelays emit a wait-while-settling loop before each read.
        /// </summary>
        [DataMember]
        public double SettleTimeout
        {
            [DebuggerStepThrough]
            get => settleTimeout;
            set
            {
                if (SetProperty(ref settleTimeout, value, nameof(SettleTimeout)))
                    ValidateModel();
            }
        }

        [DataMember]
        public bool TurnOffSourceAfterLoop
        {
            [DebuggerStepThrough]
            get => turnOffSourceAfterLoop;
            set => SetProperty(ref turnOffSourceAfterLoop, value, nameof(TurnOffSourceAfterLoop));
        }

        [DataMember]
        public bool SourceReversal
        {
            [DebuggerStepThrough]
            get => sourceReversal;
            set => SetProperty(ref sourceReversal, value, nameof(SourceReversal));
        }

        /// <summary>
        /// Turning averaging off also turns off the summary table, because no summary results
        /// variable is created without averaging. Turning it back on does not restore the table
        /// setting.
        /// </summary>
        [DataMember]
        public bool AverageSamples
        {
            [DebuggerStepThrough]
            get => averageSamples;
            set
            {
                if (SetProperty(ref averageSamples, value, nameof(AverageSamples)))
                {
                    if (!value)
                        ShowSummaryDataTable = false;

                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// When averaging, this count sets both the size of the per-point sample arrays and the
        /// bound of the inner sample loop.
        /// </summary>
        [DataMember]
        public int? NumberOfSamples
        {
            [DebuggerStepThrough]
            get => numberOfSamples;
            set
            {
                if (SetProperty(ref numberOfSamples, value, nameof(NumberOfSamples)))
                    ValidateModel();
            }
        }

        [DataMember]
        public double MeasurementTimeDelay
        {
            [DebuggerStepThrough]
            get => measurementTimeDelay;
            set
            {
                if (SetProperty(ref measurementTimeDelay, value, nameof(MeasurementTimeDelay)))
                    ValidateModel();
            }
        }

        /// <summary>
        /// Spacing changes the sweep points and the title, so units, title, step size and the
        /// time-estimate flag are all refreshed before validation.
        /// </summary>
        [DataMember]
        public SourceSweepSpacing LoopSpacing
        {
            get => loopSpacing;
            set
            {
                if (SetProperty(ref loopSpacing, value, nameof(LoopSpacing)))
                {
                    UpdateUnits();
                    UpdateTitle();
                    UpdateLinearStepSize();
                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// The point count feeds the step-size division, so it triggers the same refresh as
        /// LoopSpacing.
        /// </summary>
        [DataMember]
        public int? LoopNumberOfPoints
        {
            [DebuggerStepThrough]
            get => loopNumberOfPoints;
            set
            {
                if (SetProperty(ref loopNumberOfPoints, value, nameof(LoopNumberOfPoints)))
                {
                    UpdateUnits();
                    UpdateTitle();
                    UpdateLinearStepSize();
                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Round trip changes the path of the sweep but not its start, end or point count, so the
        /// step size is not recomputed here.
        /// </summary>
        [DataMember]
        public bool LoopRoundTrip
        {
            [DebuggerStepThrough]
            get => loopRoundTrip;
            set
            {
                if (SetProperty(ref loopRoundTrip, value, nameof(LoopRoundTrip)))
                {
                    UpdateUnits();
                    UpdateTitle();
                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// Validates before refreshing the title and step size. A null value leaves the step size
        /// null (see UpdateLinearStepSize).
        /// </summary>
        [DataMember]
        public double? AmplitudeStartingValueInSourceModeUnits
        {
            get => amplitudeStartingValueInSourceModeUnits;
            set
            {
                if (SetProperty(ref amplitudeStartingValueInSourceModeUnits,
                    value, nameof(AmplitudeStartingValueInSourceModeUnits)))
                {
                    ValidateModel();
                    UpdateTitle();
                    UpdateLinearStepSize();
                    TimeEstimateDirty = true;
                }
            }
        }

        [DataMember]
        public double? AmplitudeEndingValueInSourceModeUnits
        {
            get => amplitudeEndingValueInSourceModeUnits;
            set
            {
                if (SetProperty(ref amplitudeEndingValueInSourceModeUnits,
                    value, nameof(AmplitudeEndingValueInSourceModeUnits)))
                {
                    ValidateModel();
                    UpdateTitle();
                    UpdateLinearStepSize();
                    TimeEstimateDirty = true;
                }
            }
        }

        [DataMember]
        public bool ShowRawDataTable
        {
            [DebuggerStepThrough]
            get => showRawDataTable;
            set => SetProperty(ref showRawDataTable, value, nameof(ShowRawDataTable));
        }

        [DataMember]
        public bool ShowSummaryDataTable
        {
            [DebuggerStepThrough]
            get => showSummaryDataTable;
            set => SetProperty(ref showSummaryDataTable, value, nameof(ShowSummaryDataTable));
        }

        /// <summary>
        /// Derived only. The private setter is driven by UpdateLinearStepSize, and the property is
        /// not a DataMember.
        /// </summary>
        public double? AmplitudeStepSizeInSourceModeUnits
        {
            [DebuggerStepThrough]
            get => amplitudeStepSizeInSourceModeUnits;
            private set => SetProperty(ref amplitudeStepSizeInSourceModeUnits, value, nameof(AmplitudeStepSizeInSourceModeUnits));
        }

        /// <summary>
        /// "A" in current mode and "V" in voltage mode; set by UpdateUnits.
        /// </summary>
        public string SourceModeUnits { get; private set; }

        /// <summary>
        /// Gives "resistanceRawData_&lt;address&gt;" when averaging and
        /// "resistanceData_&lt;address&gt;" otherwise, so the variable name shows whether a summary
        /// table sits beside it.
        /// </summary>
        private string MeasurementResultsRawVarName =>
            "resistance" + (AverageSamples ? "Raw" : string.Empty) + "Data_" + ScriptFriendlyAddress;

        private string MeasurementResultsSummaryVarName => "resistanceSummaryData_" + ScriptFriendlyAddress;

        /// <summary>
        /// Falls back to the generic script names "Meter" and "Source" when no device is selected.
        /// </summary>
        private string ScriptMeterName => SelectedMeter?.Name ?? "Meter";

        private string ScriptSourceName => SelectedSource?.Name ?? "Source";

        /// <summary>
        /// Null when no source is selected or when its driver is not an ISource;
        /// BuildSourceModeSettings then writes nothing.
        /// </summary>
        private ISource Device => SelectedSource?.Device as ISource;

        /// <summary>
        /// The summary variable exists only when averaging, and null is passed on otherwise. Each
        /// downstream builder checks AverageSamples before touching it.
        /// </summary>
        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            var rawMeasurementResults = new VariableInfo(MeasurementResultsRawVarName, "MeasurementResults");
            scriptBuilder.GlobalVariables.Add(rawMeasurementResults);
            VariableInfo summaryMeasurementResults = null;

            if (AverageSamples)
            {
                summaryMeasurementResults = new VariableInfo(MeasurementResultsSummaryVarName, "MeasurementResults");
                scriptBuilder.GlobalVariables.Add(summaryMeasurementResults);
            }

            // The init subroutine declares the results tables. Calling it from the start of Main
            // sets them up once before any loop runs the measurement.
            var initSubroutineName = BuildInitSubroutine(scriptBuilder, rawMeasurementResults, summaryMeasurementResults);
            scriptBuilder.StartOfMain.AppendLine("Call " + initSubroutineName);

            // AssembleSubroutine returns the bare subroutine name, without its parameter list,
            // which the loop builder turns into a call.
            var fullSubName = AssembleSubroutine(scriptBuilder, rawMeasurementResults, summaryMeasurementResults);
            var call = scriptBuilder.Loops.AssembleSubCall(fullSubName);
            this.AssembleNodeCode(scriptBuilder, call);
        }

        /// <summary>
        /// Builds the raw table definition and, only when averaging, the summary one. Each column's
        /// order must match the generated AddRow arguments, which place loop-column values first
        /// and then these columns.
        /// </summary>
        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            var getMrCols = MeasurementResultsRawVarName;
            var getMrText = "Resistance Data " + CurrentAddress;
            var trueSMrCols = MeasurementResultsSummaryVarName;
            var sMrText = "Resistance Summary Data " + CurrentAddress;

            var sourceBase = SourceMode == SourceMode.Current ? "I" : "V";
            var sourceUnits = SourceModeUnits;
            var measureBase = SourceMode == SourceMode.Current ? "V" : "I";
            var measureUnits = SourceMode == SourceMode.Current ? "V" : "A";

            ColumnInfo[] columnArray;

            // With reversal each point has a forward and a reversed source and reading, so there
            // are 5 raw columns. Without reversal there are 3: source, measured and resistance.
            if (SourceReversal)
            {
                columnArray = new ColumnInfo[5];
                columnArray[0] = new ColumnInfo(Id, "Source " + sourceBase + "+", SourceMode.ToDataType(), "Source " + sourceBase + "+ (" + sourceUnits + ")");
                columnArray[1] = new ColumnInfo(Id, "Source " + sourceBase + "-", SourceMode.ToDataType(), "Source " + sourceBase + "- (" + sourceUnits + ")");
                columnArray[2] = new ColumnInfo(Id, "Measured " + measureBase + "+", SourceMode.ToMeasurementModeDataType(), "Measured " + measureBase + "+ (" + measureUnits + ")");
                columnArray[3] = new ColumnInfo(Id, "Measured " + measureBase + "-", SourceMode.ToMeasurementModeDataType(), "Measured " + measureBase + "- (" + measureUnits + ")");
                columnArray[4] = new ColumnInfo(Id, "Resistance", DataType.Double, "Resistance (Ω)");
            }
            else
            {
                columnArray = new ColumnInfo[3];
                columnArray[0] = new ColumnInfo(Id, "Source " + sourceBase, SourceMode.ToDataType(), "Source " + sourceBase + " (" + sourceUnits + ")");
                columnArray[1] = new ColumnInfo(Id, "Measured " + measureBase, SourceMode.ToMeasurementModeDataType(), "Measured " + measureBase + " (" + measureUnits + ")");
                columnArray[2] = new ColumnInfo(Id, "Resistance", DataType.Double, "Resistance (Ω)");
            }

            // Stored so BuildInitSubroutine can declare the table with the same name and columns
            // straight after this call.
            rawMetadata = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, getMrText, getMrCols, metadataBuilder.Loops, columnArray);
            metadataBuilder.AddMetadata(rawMetadata);

            // Without averaging no summary table is built, and summaryMetadata keeps its earlier
            // value, which is null after each init-subroutine build.
            if (!AverageSamples)
                return;

            // Summary Metadata  
            ColumnInfo[] columnInfoArray;

            // Summary columns add a standard error after each mean reading and after resistance: 8
            // columns with reversal and 5 without, matching sumAddRow in BuildCalculations.
            if (SourceReversal)
            {
                columnInfoArray = new ColumnInfo[8];
                columnInfoArray[0] = new ColumnInfo(SummaryMeasurementResultsId, "Source " + sourceBase + "+", SourceMode.ToDataType(), "Mean Source " + sourceBase + "+ (" + sourceUnits + ")");
                columnInfoArray[1] = new ColumnInfo(SummaryMeasurementResultsId, "Source " + sourceBase + "-", SourceMode.ToDataType(), "Mean Source " + sourceBase + "- (" + sourceUnits + ")");
                columnInfoArray[2] = new ColumnInfo(SummaryMeasurementResultsId, "Mean Measured " + measureBase + "+", SourceMode.ToMeasurementModeDataType(), "Mean Measured " + measureBase + "+ (" + measureUnits + ")");
                columnInfoArray[3] = new ColumnInfo(SummaryMeasurementResultsId, measureBase + "+ StdErr", SourceMode.ToMeasurementModeDataType(), "Std. Err. " + measureBase + "+ (" + measureUnits + ")");
                columnInfoArray[4] = new ColumnInfo(SummaryMeasurementResultsId, "Mean Measured " + measureBase + "-", SourceMode.ToMeasurementModeDataType(), "Mean Measured " + measureBase + "- (" + measureUnits + ")");
                columnInfoArray[5] = new ColumnInfo(SummaryMeasurementResultsId, measureBase + "- StdErr", SourceMode.ToMeasurementModeDataType(), "Std. Err. " + measureBase + "- (" + measureUnits + ")");
                columnInfoArray[6] = new ColumnInfo(SummaryMeasurementResultsId, "Mean Resistance", DataType.Double, "Mean Resistance (Ω)");
                columnInfoArray[7] = new ColumnInfo(SummaryMeasurementResultsId, "Resistance StdErr", DataType.Float, "Std. Err. Resistance (Ω)");
            }
            else
            {
                columnInfoArray = new ColumnInfo[5];
                columnInfoArray[0] = new ColumnInfo(SummaryMeasurementResultsId, "Source " + sourceBase, SourceMode.ToDataType(), "Mean Source " + sourceBase + " (" + sourceUnits + ")");
                columnInfoArray[1] = new ColumnInfo(SummaryMeasurementResultsId, "Mean Measured " + measureBase, SourceMode.ToMeasurementModeDataType(), "Mean Measured " + measureBase + " (" + measureUnits + ")");
                columnInfoArray[2] = new ColumnInfo(SummaryMeasurementResultsId, measureBase + " StdErr", SourceMode.ToMeasurementModeDataType(), "Std. Err. " + measureBase + " (" + measureUnits + ")");
                columnInfoArray[3] = new ColumnInfo(SummaryMeasurementResultsId, "Mean Resistance", DataType.Double, "Mean Resistance (Ω)");
                columnInfoArray[4] = new ColumnInfo(SummaryMeasurementResultsId, "Resistance StdErr", DataType.Float, "Std. Err. Resistance (Ω)");
            }

            summaryMetadata = this.GetMeasurementResultsMetadata(
                SummaryMeasurementResultsId, ScriptFriendlyAddress, sMrText, trueSMrCols, metadataBuilder.Loops, columnInfoArray);
            metadataBuilder.AddMetadata(summaryMetadata);
        }

        public override Node CopyNode() => Copy();
        #endregion

        #region INodeMemberwiseEquatable members

        /// <summary>
        /// Compares the base state first, then device metadata, both devices (null equals only
        /// null) and every persisted setting. Doubles use AreEqual rather than ==.
        /// </summary>
        public override bool Equals(Node model)
        {
            static bool DeviceInfoEquals(DeviceInfo existing, DeviceInfo @new)
            {
                return existing == null
                    ? @new == null
                    : existing.Equals(@new);
            }

            if (!base.Equals(model))
                return false;

            var that = (ResistanceMeasurementNode)model;

            return that != null &&
                DeviceMetadata.Equals(that.DeviceMetadata) &&
                DeviceInfoEquals(SelectedMeter, that.SelectedMeter) &&
                DeviceInfoEquals(SelectedSource, that.SelectedSource) &&
                SourceMode == that.SourceMode &&
                SettleTimeout.AreEqual(that.SettleTimeout) &&
                TurnOffSourceAfterLoop == that.TurnOffSourceAfterLoop &&
                SourceReversal == that.SourceReversal &&
                AverageSamples == that.AverageSamples &&
                NumberOfSamples == that.NumberOfSamples &&
                MeasurementTimeDelay.AreEqual(that.MeasurementTimeDelay) &&
                LoopSpacing == that.LoopSpacing &&
                LoopNumberOfPoints == that.LoopNumberOfPoints &&
                LoopRoundTrip == that.LoopRoundTrip &&
                AmplitudeStartingValueInSourceModeUnits.AreEqual(that.AmplitudeStartingValueInSourceModeUnits) &&
                AmplitudeEndingValueInSourceModeUnits.AreEqual(that.AmplitudeEndingValueInSourceModeUnits) &&
                ShowRawDataTable == that.ShowRawDataTable
                && ShowSummaryDataTable == that.ShowSummaryDataTable;
        }
        #endregion

        #region IEquatable members
        /// <summary>
        /// Routes typed equality through the Node overload so both paths apply the same rules.
        /// </summary>
        public bool Equals(ResistanceMeasurementNode other) => Equals((Node)other);
        #endregion

        /// <summary>
        /// The initializer goes through the public setters, so each assignment runs that setter's
        /// side effects. AverageSamples is assigned before ShowSummaryDataTable, so a forced false
        /// is then overwritten by the copied value.
        /// </summary>
        public ResistanceMeasurementNode Copy()
        {
            var copy = new ResistanceMeasurementNode()
            {
                SelectedSource = SelectedSource,
                SelectedMeter = SelectedMeter,
                SourceMode = SourceMode,
                SettleTimeout = SettleTimeout,
                TurnOffSourceAfterLoop = TurnOffSourceAfterLoop,
                SourceReversal = SourceReversal,
                AverageSamples = AverageSamples,
                NumberOfSamples = NumberOfSamples,
                MeasurementTimeDelay = MeasurementTimeDelay,
                LoopSpacing = LoopSpacing,
                LoopNumberOfPoints = LoopNumberOfPoints,
                LoopRoundTrip = LoopRoundTrip,
                AmplitudeStartingValueInSourceModeUnits = AmplitudeStartingValueInSourceModeUnits,
                AmplitudeEndingValueInSourceModeUnits = AmplitudeEndingValueInSourceModeUnits,
                ShowRawDataTable = ShowRawDataTable,
                ShowSummaryDataTable = ShowSummaryDataTable
            };

            // Copies the base-class state after this class's settings, then validates once more so
            // the copy's validation state reflects all settings together.
            CopyHelper(copy);

            copy.ValidateModel();
            return copy;
        }

        /// <summary>
        /// Returns an empty, passing result when the validator is missing.
        /// </summary>
        protected override ValidationResult Validate() => validator?.Validate(this) ?? new ValidationResult();

        /// <summary>
        /// Rebuilt from scratch each time: the source is added first. When the meter Matches the
        /// source, the same instrument is not added twice.
        /// </summary>
        private void UpdateMetadata()
        {
            DeviceMetadata.Clear();

            if (SelectedSource != null)
            {
                DeviceMetadata.Add(SelectedSource);
                if (SelectedSource.Matches(SelectedMeter))
                    return;
            }

            if (SelectedMeter != null)
                DeviceMetadata.Add(SelectedMeter);
        }

        /// <summary>
        /// Emits "Sub InitResistanceMeasurement_&lt;address&gt;()". BuildMeasurementResultsMetadata
        /// must run first, because the declarations read rawMetadata and summaryMetadata.
        /// </summary>
        private string BuildInitSubroutine(IScriptBuilder scriptBuilder,
            VariableInfo rawMeasurementResults, VariableInfo summaryMeasurementResults)
        {
            string initSubroutineName = "InitResistanceMeasurement_" + ScriptFriendlyAddress + "()";

            var sb = scriptBuilder.Subroutines;
            sb.AppendLine();
            sb.AppendLine("Sub " + initSubroutineName);
            scriptBuilder.Indent();

            sb.Append(("Script.SetRunningStep(\"" + CurrentAddress + "\")").Indent(scriptBuilder.CurrentIndent));


            // The script builder is passed as the metadata builder, so the tables are defined from
            // the same loop context used for the script.
            BuildMeasurementResultsMetadata(scriptBuilder);

            this.DeclareMeasurementResult(scriptBuilder, rawMeasurementResults.Name, rawMetadata.Name, rawMetadata.Columns);

            if (AverageSamples)
            {
                sb.AppendLine();
                this.DeclareMeasurementResult(scriptBuilder, summaryMeasurementResults.Name, summaryMetadata.Name, summaryMetadata.Columns);
            }

            // Clears the scratch metadata so that later builds cannot pick up stale columns.
            rawMetadata = summaryMetadata = null;

            if (ShowRawDataTable || ShowSummaryDataTable)
                sb.AppendLine();

            if (ShowRawDataTable)
                sb.Append(("Script.ShowTable(" + rawMeasurementResults.Name + ")").Indent(scriptBuilder.CurrentIndent));

            // Also checks AverageSamples, because summaryMeasurementResults is null without
            // averaging and reading its Name would throw.
            if (ShowSummaryDataTable && AverageSamples)
                sb.Append(("Script.ShowTable(" + summaryMeasurementResults.Name + ")").Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            sb.AppendLine("End Sub");

            return initSubroutineName;
        }

        /// <summary>
        /// Generates the measurement subroutine: enable the source, configure the meter and source,
        /// sweep the amplitude, read and record each point, then (when not inside loops) turn the
        /// source off.
        /// </summary>
        private string AssembleSubroutine(IScriptBuilder scriptBuilder, VariableInfo rawMr, VariableInfo summaryMr)
        {
            // Loop columns are collected from the loops taken in reverse order. The same list
            // supplies the subroutine parameters and the leading AddRow arguments, so the two
            // always line up.
            var loopColumnList = scriptBuilder.Loops.Reverse().SelectMany(loop => loop.ResultsColumns).ToList();

            string subName = "DoResistanceMeasurement_" + ScriptFriendlyAddress;
            string fullSubName = subName + "(";
            // With columns A and B this gives "DoResistanceMeasurement_<address>(<a> As <typeA>,
            // <b> As <typeB>)". With no loops it gives "…_<address>(" and then "()", since TrimEnd
            // removes only a trailing ", ".
            fullSubName = loopColumnList.Aggregate(fullSubName, (current, column) =>
                 current + $"{column.Name.ColumnNameToVariableName()} As {column.DataType.ToType()}, ").TrimEnd(',', ' ') + ")";

            var sub = scriptBuilder.Subroutines;
            sub.AppendLine();
            sub.AppendLine("Sub " + fullSubName);
            scriptBuilder.Indent();

            DeclareSubLocalVariables(scriptBuilder);

            sub.AppendLine();

            // Must run before the sweep is written. It either writes the enable code here or puts
            // it in the enclosing loop, and it returns any shutdown code for the end of the
            // subroutine.
            BuildSourceEnableScript(scriptBuilder, out string sourceShutdownCode);

            string meterName = ScriptMeterName;
            string sourceBase = SourceMode.GetDescription().ToLower();
            string measureBase = SourceMode == SourceMode.Current ? "voltage" : "current";

            // Invariant formatting keeps "." as the decimal separator in the script whatever the
            // machine's culture.
            sub.AppendLine(FormattableString.Invariant($"{meterName}.SettleTimeout = {SettleTimeout}").Indent(scriptBuilder.CurrentIndent));

            BuildSourceModeSettings(scriptBuilder);
            BuildMeasureFunctionSettings(scriptBuilder);

            // Setup Loop
            string loopValuesMethodCallCode = BuildLoopValuesMethodCall();
            // The sweep variable is named after the source mode's description in lower case; each
            // pass holds one amplitude from the generated point list.
            sub.Append(("For Each " + sourceBase + " In " + loopValuesMethodCallCode).Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            BuildInsideSourceLoopVars(scriptBuilder);

            // With reversal the tail is "<src>, -<src>, <measure>, <measure>Rev, resistance)";
            // without it, "<src>, <measure>, resistance)". This matches the raw column order.
            string addRowCall = (SourceReversal ? $"{sourceBase}, -{sourceBase}, {measureBase}, {measureBase}Rev"
                : $"{sourceBase}, {measureBase}") + ", resistance)";
            string rawAddRowCall = rawMr.Name + ".AddRow(";
            rawAddRowCall = loopColumnList.Aggregate(rawAddRowCall, (current, column) => current + $"{column.Name.ColumnNameToVariableName()}, ");
            string fullRawAddRowCall = rawAddRowCall + addRowCall;

            // Single-reading path: one instrument read and one raw row per sweep point.
            void BuildSingleRead()
            {
                BuildGetDataFromInstrument(scriptBuilder, sourceBase, measureBase);
                sub.Append(fullRawAddRowCall.Indent(scriptBuilder.CurrentIndent));
            }

            // With averaging the order is: record each sample, compute the means and summary row,
            // then IncrementSegment on the raw table after each sweep point's samples.
            if (AverageSamples)
            {
                BuildMeasureLoop(scriptBuilder, sourceBase, measureBase, fullRawAddRowCall);
                BuildCalculations(scriptBuilder, summaryMr, loopColumnList, sourceBase, measureBase);
                sub.Append((rawMr.Name + ".IncrementSegment()").Indent(scriptBuilder.CurrentIndent));
            }
            else
            {
                BuildSingleRead();
            }

            scriptBuilder.UnIndent();
            sub.Append("Next".Indent(scriptBuilder.CurrentIndent));

            // The shutdown code sits after "Next", at the subroutine's indent. It is empty inside
            // loops, where it was handed to the loop instead.
            scriptBuilder.UnIndent();
            sub.Append(sourceShutdownCode.Indent(scriptBuilder.CurrentIndent));

            sub.AppendLine("End Sub");
            return subName;
        }

        /// <summary>
        /// Writes one forward read and, with reversal, one read at the negated amplitude, each
        /// after the configured delays. Then it computes resistance, with a guard against division
        /// by a zero current.
        /// </summary>
        private void BuildGetDataFromInstrument(
            IScriptBuilder scriptBuilder, string sourceBase, string measureBase)
        {
            string sourceName = ScriptSourceName;
            string meterName = ScriptMeterName;

            var sb = scriptBuilder.Subroutines;

            sb.Append($"{sourceName}.{SourceMode.GetDescription()}Amplitude = {sourceBase}"
                .Indent(scriptBuilder.CurrentIndent));

            BuildDelays(scriptBuilder);

            sb.Append($"{measureBase} = {meterName}.{nameof(IMultimeter.Read)}(0)"
                .Indent(scriptBuilder.CurrentIndent));

            if (SourceReversal)
            {
                sb.Append($"{sourceName}.{SourceMode.GetDescription()}Amplitude = -{sourceBase}"
                    .Indent(scriptBuilder.CurrentIndent));

                BuildDelays(scriptBuilder);

                sb.Append($"{measureBase}Rev = {meterName}.{nameof(IMultimeter.Read)}(0)"
                    .Indent(scriptBuilder.CurrentIndent));
            }

            sb.AppendLine();
            // The guard tests the "current" variable. In current mode that is the source
            // amplitude; in voltage mode it is the forward reading.
            sb.Append("If current <> 0 Then".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            string resistanceEquation;

            // Examples: no reversal, V=1 and I=0.02 gives 50 Ω. Current mode with reversal, V=0.5,
            // Vrev=−0.5 and I=0.01 gives 1/0.02 = 50 Ω. Voltage mode with reversal, V=1, I=0.02
            // and Irev=−0.02 gives 2/0.04 = 50 Ω.
            if (!SourceReversal)
                resistanceEquation = "resistance = voltage / current";
            else if (sourceMode == SourceMode.Current)
                resistanceEquation = "resistance = (voltage - voltageRev) / (2 * current)";
            else
                resistanceEquation = "resistance =  (2 * voltage) / (current - currentRev)";

            sb.Append(resistanceEquation.Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            sb.Append("Else".Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            // A zero current records NaN instead of stopping the script with a division error.
            sb.Append("resistance = Double.NaN"
                .Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();

            sb.AppendLine("End If".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Declares the subroutine's scalar working variables. The Rev and StdErr variables appear
        /// only when reversal or averaging will assign them.
        /// </summary>
        private void DeclareSubLocalVariables(IScriptBuilder scriptBuilder)
        {
            var sb = scriptBuilder.Subroutines;
            var sourceBase = SourceMode == SourceMode.Current ? "current" : "voltage";
            var measureBase = SourceMode == SourceMode.Current ? "voltage" : "current";

            sb.Append(("Dim " + sourceBase + " As Double").Indent(scriptBuilder.CurrentIndent));
            sb.Append(("Dim " + measureBase + " As Double").Indent(scriptBuilder.CurrentIndent));
            sb.Append("Dim resistance As Double".Indent(scriptBuilder.CurrentIndent));

            if (SourceReversal)
            {
                sb.Append(("Dim " + measureBase + "Rev As Double").Indent(scriptBuilder.CurrentIndent));
            }

            if (AverageSamples)
            {
                sb.Append(("Dim " + measureBase + "StdErr As Double").Indent(scriptBuilder.CurrentIndent));

                if (SourceReversal)
                {
                    sb.Append(("Dim " + measureBase + "RevStdErr As Double").Indent(scriptBuilder.CurrentIndent));
                }

                sb.Append("Dim resistanceStdErr As Double".Indent(scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Writes nothing without averaging. The arrays are declared inside the sweep loop, so each
        /// sweep point starts with fresh sample arrays.
        /// </summary>
        private void BuildInsideSourceLoopVars(IScriptBuilder scriptBuilder)
        {
            if (!AverageSamples)
                return;

            var sb = scriptBuilder.Subroutines;
            // The bound is the count minus one because a script array declared as Dim x(n) has
            // indices 0 to n. For 5 samples, "Dim voltages(4)" gives 5 slots, matching "For
            // measureIndex = 0 to 4".
            var maxIndex = NumberOfSamples - 1;

            sb.Append($"Dim voltages({maxIndex}) As Double"
                .Indent(scriptBuilder.CurrentIndent));

            if (SourceReversal && SourceMode == SourceMode.Current)
            {
                sb.Append($"Dim voltagesRev({maxIndex}) As Double"
                    .Indent(scriptBuilder.CurrentIndent));
            }

            sb.Append($"Dim currents({maxIndex}) As Double"
                .Indent(scriptBuilder.CurrentIndent));

            if (SourceReversal && SourceMode == SourceMode.Voltage)
            {
                sb.Append($"Dim currentsRev({maxIndex}) As Double"
                    .Indent(scriptBuilder.CurrentIndent));
            }

            sb.Append($"Dim resistances({maxIndex}) As Double"
                .Indent(scriptBuilder.CurrentIndent));

            sb.AppendLine();
        }

        /// <summary>
        /// Each sample stores its readings and resistance in the arrays and also adds a raw row, so
        /// the raw table gets NumberOfSamples rows per sweep point.
        /// </summary>
        private void BuildMeasureLoop(IScriptBuilder scriptBuilder, string sourceBase,
            string measureBase, string fullRawAddRowCall)
        {
            var sb = scriptBuilder.Subroutines;
            sb.Append(($"For measureIndex As Integer = 0 to {NumberOfSamples - 1}").Indent(scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();

            BuildGetDataFromInstrument(scriptBuilder, sourceBase, measureBase);
            sb.Append((sourceBase + "s(measureIndex) = " + sourceBase)
                .Indent(scriptBuilder.CurrentIndent));
            sb.Append((measureBase + "s(measureIndex) = " + measureBase)
                .Indent(scriptBuilder.CurrentIndent));

            if (SourceReversal)
            {
                sb.Append((measureBase + "sRev(measureIndex) = " + measureBase + "Rev")
                    .Indent(scriptBuilder.CurrentIndent));
            }
            sb.Append("resistances(measureIndex) = resistance"
                .Indent(scriptBuilder.CurrentIndent));
            sb.Append(fullRawAddRowCall.Indent(scriptBuilder.CurrentIndent));

            scriptBuilder.UnIndent();
            sb.AppendLine("Next".Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Writes the means back into the scalar reading variables and calls AddRow on the summary
        /// table. The source values are passed unchanged because they stay constant across a
        /// point's samples.
        /// </summary>
        private void BuildCalculations(IScriptBuilder scriptBuilder, VariableInfo summaryMr, IReadOnlyList<ColumnInfo> loopColumnList,
            string sourceBase, string measureBase)
        {
            var sb = scriptBuilder.Subroutines;

            sb.Append((measureBase + " = Script.Calculator.Mean(" + measureBase + "s)")
                .Indent(scriptBuilder.CurrentIndent));
            sb.Append((measureBase + "StdErr = Script.Calculator.StandardError(" + measureBase + "s)")
                .Indent(scriptBuilder.CurrentIndent));

            if (SourceReversal)
            {
                sb.Append((measureBase + "Rev = Script.Calculator.Mean(" + measureBase + "sRev)")
                    .Indent(scriptBuilder.CurrentIndent));
                sb.Append((measureBase + "RevStdErr = Script.Calculator.StandardError(" + measureBase + "sRev)")
                    .Indent(scriptBuilder.CurrentIndent));
            }

            sb.Append("resistance = Script.Calculator.Mean(resistances)".Indent(scriptBuilder.CurrentIndent));
            sb.Append("resistanceStdErr = Script.Calculator.StandardError(resistances)"
                .Indent(scriptBuilder.CurrentIndent));

            // Builds the summary arguments in column order: source, [−source], mean, stderr, [mean
            // rev, stderr rev], then resistance and its stderr.
            string sumAddRow = sourceBase + ", ";
            if (SourceReversal)
                sumAddRow += "-" + sourceBase + ", ";

            sumAddRow += measureBase + ", " + measureBase + "StdErr, ";
            if (SourceReversal)
                sumAddRow += measureBase + "Rev, " + measureBase + "RevStdErr, ";

            string summaryAddRowCall = summaryMr.Name + ".AddRow(";
            summaryAddRowCall = loopColumnList.Aggregate(summaryAddRowCall, (current, column) =>
                current + column.Name.ColumnNameToVariableName() + ", ");

            string fullSummaryAddRowCall = summaryAddRowCall + sumAddRow + "resistance, resistanceStdErr)";

            sb.Append(fullSummaryAddRowCall.Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Inside loops, the enable code goes into the last loop's before-loop code and the
        /// turn-off into its return-to-initial-state code, both at that loop's indent. With no
        /// loops, enable goes straight into the subroutine and turn-off is returned for its end.
        /// </summary>
        private void BuildSourceEnableScript(IScriptBuilder scriptBuilder, out string shutdownCode)
        {
            ushort initial = scriptBuilder.CurrentIndent;
            StringBuilder header;
            StringBuilder returnCode;

            if (scriptBuilder.Loops.Count == 0)
            {
                header = scriptBuilder.Subroutines;
                returnCode = new StringBuilder();
            }
            else
            {
                var loop = scriptBuilder.Loops.Last();
                header = loop.BeforeLoopCode;
                returnCode = loop.ReturnToInitialStateCode;
                initial = loop.LoopIndent;
            }

            var sourceName = ScriptSourceName;

            var turnSourceOn = sourceName + "." + nameof(ISource.OutputEnabled) + " = True" ;

            header.Append(("If Not " + sourceName + "." + nameof(ISource.OutputEnabled) + " Then").Indent(initial));

            // Indent then UnIndent measures the size of one indent step, so the enable line nests
            // one step deeper than "If" at the chosen indent.
            var preInitialIndex = scriptBuilder.CurrentIndent;

            scriptBuilder.Indent();
            var increaseIndent = (ushort)(scriptBuilder.CurrentIndent - preInitialIndex);

            scriptBuilder.UnIndent();

            header.Append((turnSourceOn).Indent((ushort)(initial + increaseIndent)));

            header.AppendLine(("End If").Indent(initial));


            var turnOffCode = sourceName + "." + nameof(ISource.OutputEnabled) + " = False";

            // The Contains check stops several nodes that share a source in the same loop from
            // adding the same turn-off line twice.
            if (TurnOffSourceAfterLoop && !returnCode.ToString().Contains(turnOffCode))
            {
                returnCode.Append((turnOffCode).Indent(initial));
            }

            shutdownCode = scriptBuilder.Loops.Count == 0 ? returnCode.ToString() : string.Empty;
        }

        /// <summary>
        /// Emits, for the defaults, "Script.LoopByPoints(0.01, 0.08, 5, LoopTravel.OneWay)".
        /// Invariant formatting keeps the decimal point stable, and any spacing value not listed
        /// throws while the script is built.
        /// </summary>
        private string BuildLoopValuesMethodCall()
        {
            string loopValuesMethodName;
            switch (LoopSpacing)
            {
                case SourceSweepSpacing.Linear:
                    loopValuesMethodName = nameof(IScript.LoopByPoints);
                    break;
                case SourceSweepSpacing.Logarithmic:
                    loopValuesMethodName = nameof(IScript.LoopLogSpacing);
                    break;
                case SourceSweepSpacing.InverseParameter:
                    loopValuesMethodName = nameof(IScript.LoopInverseParameterSpacing);
                    break;
                default:
                    throw new NotImplementedException("Missing SourceSweepSpacing enum value");
            }

            var direction = LoopRoundTrip ? LoopTravel.RoundTrip : LoopTravel.OneWay;
            string travelCode = $"{nameof(LoopTravel)}.{direction}";

            return FormattableString.Invariant($"Script.{loopValuesMethodName}({AmplitudeStartingValueInSourceModeUnits}, {AmplitudeEndingValueInSourceModeUnits}, {LoopNumberOfPoints}, {travelCode})");
        }

        /// <summary>
        /// Writes a SourceMode assignment only for a source that can output both voltage and
        /// current; a single-function source needs none.
        /// </summary>
        private void BuildSourceModeSettings(IScriptBuilder scriptBuilder)
        {
            if (Device == null)
                return;

            if (!Device.IsVoltageSource || !Device.IsCurrentSource)
                return;

            string sourceName = ScriptSourceName;
            scriptBuilder.Subroutines.AppendLine(
                $"{sourceName}.{nameof(ISource.SourceMode)} = {nameof(SourceMode)}.{SourceMode}"
                    .Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Likewise, a meter function is set only when the meter can measure both quantities. It
        /// measures voltage in current mode and current in voltage mode.
        /// </summary>
        private void BuildMeasureFunctionSettings(IScriptBuilder scriptBuilder)
        {
            if (SelectedMeter == null)
                return;

            if (!(SelectedMeter.Device is IMeter meter))
                return;

            if (!meter.SupportsCurrentMeasurements || !meter.SupportsVoltageMeasurements)
                return;

            string meterName = ScriptMeterName;
            var mode = SourceMode == SourceMode.Current ? MeasureFunction.Voltage : MeasureFunction.Current;

            scriptBuilder.Subroutines.AppendLine(
                $"{meterName}.{nameof(IMultimeter.MeasureFunction)} = {nameof(MeasureFunction)}.{mode}"
                    .Indent(scriptBuilder.CurrentIndent));
        }

        /// <summary>
        /// Called before each read, including the reversed read. Emits a busy wait while the meter
        /// settles when SettleTimeout &gt; 0, and a pause of MeasurementTimeDelay scaled by 1000
        /// when the delay is positive.
        /// </summary>
        private void BuildDelays(IScriptBuilder scriptBuilder)
        {
            string meterName = ScriptMeterName;

            if (SettleTimeout > 0.0)
            {
                scriptBuilder.Subroutines.Append(("While(" + meterName + ".IsSettling)")
                    .Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.Append("End While"
                    .Indent(scriptBuilder.CurrentIndent));
                scriptBuilder.Subroutines.AppendLine();
            }

            if (MeasurementTimeDelay > 0.0)
            {
                scriptBuilder.Subroutines.AppendLine(
                    FormattableString.Invariant($"Script.{nameof(IScript.Pause)}({MeasurementTimeDelay} * 1000)")
                        .Indent(scriptBuilder.CurrentIndent));
            }
        }

        /// <summary>
        /// Raises the change notification only when the unit string actually changes.
        /// </summary>
        private void UpdateUnits()
        {
            string temp = SourceMode == SourceMode.Current ? "A" : "V";

            if (temp != SourceModeUnits)
            {
                SourceModeUnits = temp;
                RaisePropertyChanged(nameof(SourceModeUnits));
            }
        }

        /// <summary>
        /// The step is defined only with both amplitudes set and more than one point; a null count
        /// fails the lifted "&gt; 1" test. Otherwise the step is null, which also avoids dividing
        /// by zero when there is one point.
        /// </summary>
        private void UpdateLinearStepSize()
        {
            if (AmplitudeStartingValueInSourceModeUnits != null
                && AmplitudeEndingValueInSourceModeUnits != null
                && LoopNumberOfPoints > 1)
            {
                var start = AmplitudeStartingValueInSourceModeUnits.Value;
                var end = AmplitudeEndingValueInSourceModeUnits.Value;
                var valueRange = end - start;

                AmplitudeStepSizeInSourceModeUnits = valueRange / (LoopNumberOfPoints - 1);
            }
            else
            {
                AmplitudeStepSizeInSourceModeUnits = null;
            }
        }

        #region Serializable methods
        /// <summary>
        /// Runs after DataContract has filled the persisted properties, restoring what the skipped
        /// constructor and initializers would have set.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // With fewer than two samples there is nothing to average, so averaging is switched
            // off through the field. This skips the setter, so ShowSummaryDataTable is left as
            // loaded.
            if (NumberOfSamples < 2)
                averageSamples = false;

            validator ??= new ResistanceMeasurementNodeValidator();
            UpdateMetadata();
        }
        #endregion
    }
}
