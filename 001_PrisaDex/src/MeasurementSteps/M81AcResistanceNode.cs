/*
 * Configures an M81 measure module for AC resistance readings and generates the script that takes
 * them. The selected measure and source modules are stored as names plus matching DeviceInfo
 * entries in DeviceMetadata, and the getters resolve the names against that list. BuildScript
 * emits two subroutines. The first is called once from the start of main: it declares the results
 * table, sets the meter's excitation, sources, mode, optimization, observation time and range, and
 * shows the table. The second adds one row of seven readings each time the step runs. Most setters
 * refresh the title or the IsDefault flag and revalidate the node.
 */
using FluentValidation.Results;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.Measures;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MeasurementSteps.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.MLInfrastructure.Types;
using PrisaDex.Sources;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using System;
using System.Linq;
using System.Runtime.Serialization;

namespace PrisaDex.MeasurementSteps
{
    /// <summary>
    /// A sequence step that yields a single row of seven AC resistance values per run, from the
    /// measure module through the source module's channel.
    /// </summary>
    public class M81AcResistanceNode : NodeWithResults
    {
        #region Properties

        private const string TitleText = "M81 AC Resistance";
        private const AcResistanceOptimization DefaultOptimization = AcResistanceOptimization.None;
        private const bool DefaultObservationEnable = false;
        private const double DefaultObservationTime = 0.1;
        /// <summary>
        /// NaN means "no fixed range": BuildInitSubroutine turns it into an auto-range command
        /// rather than a numeric range.
        /// </summary>
        private const double DefaultMeasureRange = double.NaN;
        private const ResistanceMode DefaultResistanceMode = ResistanceMode.Noise;

        /// <summary>
        /// Created on first use in Validate and reused after that.
        /// </summary>
        private M81AcResistanceNodeValidator validator;
        private SourceChannel referenceSource;
        private AcResistanceOptimization optimization;
        private bool observationEnable;
        private double observationTime;
        private double measureRange;
        private ResistanceMode resistanceMode;
        /// <summary>
        /// Set by BuildMeasurementResultsMetadata and cleared again in BuildInitSubroutine once the
        /// table has been declared from it.
        /// </summary>
        private MeasurementResultsMetadata rawMetadata;

        public static Type MeasureModuleFilterType => typeof(IM81MeasureDriverBase);

        public static Type SourceModuleFilterType => typeof(IM81SourceDriverBase);

        public override bool CanDelete => true;

        public override bool IsSingleRowMeasurement => true;

        public DeviceInfo SelectedMeasureModule
        {
            // Returns null when DeviceMetadata is null or when no entry has the stored name, for
            // example before any module has been chosen.
            get => DeviceMetadata?.FirstOrDefault(d => d.Name == SelectedMeasureModuleName);
            // Rebuilds DeviceMetadata so it holds only the new measure module and the source
            // module selected before the change. When the new module Matches that source module,
            // only the new entry is kept. Assigning null leaves just the old source module in the
            // list.
            set
            {
                // Runs on both exit paths so the title, validation state and change notification
                // are refreshed whichever branch is taken.
                void CompleteChanging()
                {
                    UpdateTitle();
                    ValidateModel();
                    RaisePropertyChanged(nameof(SelectedMeasureModule));
                }

                // Read before the list is cleared, because the source getter searches
                // DeviceMetadata and would find nothing afterwards.
                var oldSrcModule = SelectedSourceModule;
                SelectedMeasureModuleName = value?.Name;
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                    if (value.Matches(oldSrcModule))
                    {
                        CompleteChanging();
                        return;
                    }
                }
                if (oldSrcModule != null)
                {
                    DeviceMetadata.Add(oldSrcModule);
                }

                CompleteChanging();
            }
        }

        public DeviceInfo SelectedSourceModule
        {
            get => DeviceMetadata?.FirstOrDefault(d => d.Name == SelectedSourceModuleName);
            // Mirrors the measure module setter with the roles swapped: the old measure module is
            // kept unless the new source module Matches it.
            set
            {
                void CompleteChanging()
                {
                    UpdateTitle();
                    ValidateModel();
                    RaisePropertyChanged(nameof(SelectedSourceModule));
                }

                // Captured before DeviceMetadata is cleared, for the same reason as in the measure
                // module setter.
                var oldMeasureModule = SelectedMeasureModule;
                SelectedSourceModuleName = value?.Name;
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                    if (value.Matches(oldMeasureModule))
                    {
                        CompleteChanging();
                        return;
                    }
                }
                if (oldMeasureModule != null)
                {
                    DeviceMetadata.Add(oldMeasureModule);
                }

                CompleteChanging();
            }
        }

        [DataMember]
        public SourceChannel SelectedReferenceSource
        {
            get => referenceSource;
            // Unlike the settings below, this setter has no change check: every assignment updates
            // the title, revalidates and notifies. It also leaves IsDefault alone, since the
            // reference source is not one of the values IsDefault compares.
            set
            {
                referenceSource = value;
                UpdateTitle();
                ValidateModel();
                RaisePropertyChanged(nameof(SelectedReferenceSource));
            }
        }

        [DataMember]
        public AcResistanceOptimization Optimization
        {
            get => optimization;
            set
            {
                // IsDefault and validation are refreshed only when SetProperty reports that the
                // value actually changed; the four setters after this one follow the same pattern.
                if (SetProperty(ref optimization, value, nameof(Optimization)))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public bool ObservationEnable
        {
            get => observationEnable;
            set
            {
                if (SetProperty(ref observationEnable, value, nameof(ObservationEnable)))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double ObservationTime
        {
            get => observationTime;
            set
            {
                if (SetProperty(ref observationTime, value, nameof(ObservationTime)))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public double MeasureRange
        {
            get => measureRange;
            set
            {
                if (SetProperty(ref measureRange, value, nameof(MeasureRange)))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public ResistanceMode ResistanceMode
        {
            get => resistanceMode;
            set
            {
                if (SetProperty(ref resistanceMode, value, nameof(ResistanceMode)))
                {
                    RaisePropertyChanged(nameof(IsDefault));
                    ValidateModel();
                }
            }
        }

        /// <summary>
        /// True only when all five tuning settings equal their defaults. The reference source and
        /// the module selections are not part of this check, and the two doubles are compared
        /// through AreEqual rather than ==.
        /// </summary>
        public bool IsDefault=>
            Optimization == DefaultOptimization
            && ObservationEnable == DefaultObservationEnable
            && ObservationTime.AreEqual(DefaultObservationTime)
            && MeasureRange.AreEqual(DefaultMeasureRange)
            && ResistanceMode == DefaultResistanceMode;

        /// <summary>
        /// The selections are serialized as names only. After loading, the module getters find the
        /// matching DeviceInfo by name in DeviceMetadata.
        /// </summary>
        [DataMember]
        private string SelectedMeasureModuleName { get; set; }

        [DataMember]
        private string SelectedSourceModuleName { get; set; }

        /// <summary>
        /// For a ScriptFriendlyAddress of "3" this gives "acResistanceRawData_3", so each step
        /// instance gets its own results variable.
        /// </summary>
        private string RawMeasurementResultsName => $"acResistanceRawData_{ScriptFriendlyAddress}";

        /// <summary>
        /// Falls back to "Meter" when no measure module is selected; only the configuration lines
        /// in BuildInitSubroutine use this fallback.
        /// </summary>
        private string MeasureModuleScriptName => SelectedMeasureModule?.Name ?? "Meter";

        #endregion

        #region Methods

        /// <summary>
        /// Each assignment runs through its setter, so title updates, validation and notifications
        /// already happen during construction. The reference source starts at S1.
        /// </summary>
        public M81AcResistanceNode()
        {
            Name = TitleText;
            IsBranchNode = false;
            IsTopLevelOnly = false;
            MeasureRange = DefaultMeasureRange;
            SelectedReferenceSource = SourceChannel.S1;
            Optimization = DefaultOptimization;
            ObservationEnable = DefaultObservationEnable;
            ObservationTime = DefaultObservationTime;
            ResistanceMode = DefaultResistanceMode;
        }

        public M81AcResistanceNode Copy()
        {
            // The copy takes the metadata entries and the names its selected module getters look
            // them up by.
            var copy = new M81AcResistanceNode
            {
                SelectedMeasureModuleName = SelectedMeasureModuleName,
                SelectedSourceModuleName = SelectedSourceModuleName,
                SelectedReferenceSource = SelectedReferenceSource,
                Optimization = Optimization,
                ObservationEnable = ObservationEnable,
                ObservationTime = ObservationTime,
                MeasureRange = MeasureRange,
                ResistanceMode = ResistanceMode,
            };
            // The object initializer sets the name properties directly instead of going through
            // the module setters, which would rebuild DeviceMetadata. Adding the entries
            // afterwards leaves the names and the list consistent.
            copy.DeviceMetadata.AddRange(DeviceMetadata);
            return copy;
        }

        public override Node CopyNode()
        {
            return Copy();
        }

        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // The base part is emitted first. The init call goes into StartOfMain so the meter is
            // configured once before any step runs. The per-run subroutine and its call are
            // assembled after that.
            base.BuildScript(scriptBuilder);

            var rawMr = this.FindOrDeclareMeasurementResults(scriptBuilder, RawMeasurementResultsName);

            var initSubName = BuildInitSubroutine(scriptBuilder, rawMr);

            scriptBuilder.StartOfMain.AppendLine($"Call {initSubName}");

            var mainSubName = AssembleSubroutine(scriptBuilder, rawMr);

            var subCallText = this.AssembleSubCall(scriptBuilder, mainSubName);

            this.AssembleNodeCode(scriptBuilder, subCallText);
        }

        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            // The column order here must match the order in which AssembleSubroutine passes values
            // to the add-row call: time first, then the six resistance readings.
            var rawMrName = RawMeasurementResultsName;
            var rawMrTitle = "AC Resistance Data " + CurrentAddress;
            ColumnInfo[] rawValueColumns =
            {
                new ColumnInfo(Id, "Time", DataType.DateTime, "Reading Time"),
                new ColumnInfo(Id, "Magnitude", DataType.Double, "Magnitude (Ohms)"),
                new ColumnInfo(Id, "In-Phase", DataType.Double, "In-Phase (Ohms)"),
                new ColumnInfo(Id, "Phase", DataType.Double, "Phase (Degrees)"),
                new ColumnInfo(Id, "Quadrature", DataType.Double, "Quadrature (Ohms)"),
                new ColumnInfo(Id, "Capacitance", DataType.Double, "Capacitance (Farads)"),
                new ColumnInfo(Id, "Compensated", DataType.Double, "Compensated (Ohms)"),
            };
            // Kept in the field as well as handed to the builder.
            rawMetadata = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, rawMrTitle, rawMrName, metadataBuilder.Loops, rawValueColumns);

            metadataBuilder.AddMetadata(rawMetadata);
        }

        public override bool Equals(Node other)
        {
            // The base comparison runs first, then the type test, and the typed overload finishes
            // the comparison.
            if (other == null || !base.Equals(other))
            {
                return false;
            }

            return other is M81AcResistanceNode m81ArNode && Equals(m81ArNode);
        }

        public bool Equals(M81AcResistanceNode other)
        {
            if (other == null || !base.Equals(other))
            {
                return false;
            }

            // Only the six user settings are compared here; any comparison of the module
            // selections is left to base.Equals.
            return SelectedReferenceSource == other.SelectedReferenceSource && Optimization == other.Optimization &&
                   ObservationEnable == other.ObservationEnable && ObservationTime.AreEqual(other.ObservationTime) &&
                   MeasureRange.AreEqual(other.MeasureRange) &&
                   ResistanceMode == other.ResistanceMode;
        }

        protected override ValidationResult Validate()
        {
            validator ??= new M81AcResistanceNodeValidator();
            return validator.Validate(this);
        }

        private string BuildInitSubroutine(IScriptBuilder scriptBuilder, VariableInfo rawMr)
        {
            // The parentheses are part of the name, so both the Sub header and the "Call" line in
            // main carry them: for address "3" main gets "Call
            // InitM81AcResistanceMeasurement_3()".
            var sub = $"InitM81AcResistanceMeasurement_{ScriptFriendlyAddress}()";

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Sub {sub}");
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.AppendLine(ScriptHelpers.Indent($"Script.SetRunningStep(\"{CurrentAddress}\")", scriptBuilder.CurrentIndent));

            // Appends this step's metadata to the builder, so Last() below picks up the entry that
            // was just added and uses its name and columns to declare the results table inside the
            // subroutine.
            this.BuildMeasurementResultsMetadata(scriptBuilder);
            var latestMetadata = scriptBuilder.MeasurementResultsMetadata.Last();
            this.DeclareMeasurementResult(scriptBuilder, rawMr.Name, latestMetadata.Name, latestMetadata.Columns);

            scriptBuilder.Subroutines.AppendLine();

            rawMetadata = null;

            var scriptLine = $"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.ResistanceExcitationType)} = {nameof(ResistanceExcitationType)}.{ResistanceExcitationType.Ac}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(scriptLine, scriptBuilder.CurrentIndent));
            // The explicit cast throws InvalidCastException unless the source module's interface
            // settings are M81HostedSettings. A channel number other than 1 to 3 makes
            // IntToSourceChannel throw, which stops script generation. A source module must
            // therefore be selected by this point.
            var selectedSourceChannel = IntToSourceChannel(((M81HostedSettings)SelectedSourceModule.DeviceSettings.CurrentInterfaceSettings).Channel);
            scriptLine = $"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.ResistanceSource)} = {nameof(SourceChannel)}.{selectedSourceChannel}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(scriptLine, scriptBuilder.CurrentIndent));
            // The reference source comes from the user's choice and is set on its own, apart from
            // the resistance source taken from the module settings.
            scriptLine = $"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.ReferenceSource)} = {nameof(SourceChannel)}.{SelectedReferenceSource}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(scriptLine, scriptBuilder.CurrentIndent));
            scriptLine = $"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.ResistanceMode)} = {nameof(ResistanceMode)}.{ResistanceMode}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(scriptLine, scriptBuilder.CurrentIndent));

            // Once emits a single call to OptimizeResistanceOnce(). Any other value sets
            // OptimizeResistance, which is True only for Enabled, so None gives False.
            scriptLine = Optimization == AcResistanceOptimization.Once ?
                $"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.OptimizeResistanceOnce)}()" :
                $"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.OptimizeResistance)} = {((Optimization == AcResistanceOptimization.Enabled).ToVb())}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(scriptLine, scriptBuilder.CurrentIndent));

            // The observation state is always written, but the time is written only when
            // observation is enabled. Invariant formatting keeps 0.1 as "0.1" whatever the
            // machine's culture.
            scriptLine = $"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.ResistanceObservationTimeState)} = {ObservationEnable.ToVb()}";
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(scriptLine, scriptBuilder.CurrentIndent));
            if (ObservationEnable)
            {
                scriptLine = FormattableString.Invariant($"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.RequestedResistanceObservationTime)} = {ObservationTime}");
                scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(scriptLine, scriptBuilder.CurrentIndent));
            }

            // A NaN range turns auto-range on. Any other value is written as a fixed range, for
            // example 100 gives "ResistanceRange = 100".
            scriptLine = double.IsNaN(MeasureRange) 
                ? $"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.ResistanceAutoRangeEnabled)} = {true.ToVb()}" 
                : FormattableString.Invariant($"{MeasureModuleScriptName}.{nameof(IM81MeasureDriverBase.ResistanceRange)} = {MeasureRange}");
            scriptBuilder.Subroutines.Append(ScriptHelpers.Indent(scriptLine, scriptBuilder.CurrentIndent));

            scriptBuilder.Subroutines.AppendLine();
            // Shows the declared results table at the end of initialisation.
            scriptLine = ScriptHelpers.Indent($"Script.ShowTable({rawMr.Name})", scriptBuilder.CurrentIndent);
            scriptBuilder.Subroutines.Append(scriptLine);

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine($"End Sub");

            return sub;
        }

        private string AssembleSubroutine(IScriptBuilder scriptBuilder, VariableInfo rawMr)
        {
            var sub = "DoM81AcResistanceMeasurement_" + ScriptFriendlyAddress;

            // Supplies the add-row call text and the subroutine name for the header. The method
            // itself returns the plain name built above, which BuildScript passes to
            // AssembleSubCall.
            this.BuildColumnMeasurementScriptElements(scriptBuilder, rawMr, sub, out var addRowCall, out var subName, false);

            var subText = scriptBuilder.Subroutines;

            subText.AppendLine();
            subText.AppendLine($"Sub {subName}");
            scriptBuilder.Indent();

            // Emits one add-row call that takes all seven values, split across three script lines
            // with the "_" line continuation and one extra indent level for the argument lines.
            void BuildNormalScript()
            {
                subText.Append(ScriptHelpers.Indent($"{addRowCall} _", scriptBuilder.CurrentIndent));
                scriptBuilder.Indent();

                subText.Append(ScriptHelpers.Indent($"DateTime.Now, {SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistanceMagnitude)}, " +
                    $"{SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistanceInPhase)}, {SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistancePhase)}, _", scriptBuilder.CurrentIndent));
                subText.Append(ScriptHelpers.Indent($"{SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistanceQuadrature)}, {SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistanceCapacitance)}, " +
                    $"{SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.CompensatedResistance)})", scriptBuilder.CurrentIndent));

                scriptBuilder.UnIndent();
            }

            // Emits seven separate add-row calls with one value each, in column order from the
            // time to the compensated resistance.
            void BuildJoinScript()
            {
                subText.Append(ScriptHelpers.Indent($"{addRowCall}DateTime.Now)", scriptBuilder.CurrentIndent));
                subText.Append(ScriptHelpers.Indent($"{addRowCall}{SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistanceMagnitude)})", scriptBuilder.CurrentIndent));
                subText.Append(ScriptHelpers.Indent($"{addRowCall}{SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistanceInPhase)})", scriptBuilder.CurrentIndent));
                subText.Append(ScriptHelpers.Indent($"{addRowCall}{SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistancePhase)})", scriptBuilder.CurrentIndent));
                subText.Append(ScriptHelpers.Indent($"{addRowCall}{SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistanceQuadrature)})", scriptBuilder.CurrentIndent));
                subText.Append(
                    ScriptHelpers.Indent(
                        $"{addRowCall}{SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.ResistanceCapacitance)})",
                        scriptBuilder.CurrentIndent));
                subText.Append(
                    ScriptHelpers.Indent($"{addRowCall}{SelectedMeasureModule.Name}.{nameof(IM81MeasureDriverBase.CompensatedResistance)})", scriptBuilder.CurrentIndent));
            }

            // Chooses the join form whenever IsInJoin says the builder is currently inside a join;
            // otherwise the single-call form is used.
            if (IsInJoin(scriptBuilder))
            {
                BuildJoinScript();
            }
            else
            {
                BuildNormalScript();
            }

            scriptBuilder.UnIndent();
            subText.AppendLine($"End Sub");

            return sub;
        }

        /// <summary>
        /// Maps channel numbers 1, 2 and 3 to S1, S2 and S3. Any other number throws
        /// ArgumentOutOfRangeException that carries the offending value.
        /// </summary>
        private SourceChannel IntToSourceChannel(int channelAsInt)
        {
            return channelAsInt switch
            {
                1 => SourceChannel.S1,
                2 => SourceChannel.S2,
                3 => SourceChannel.S3,
                _ => throw new ArgumentOutOfRangeException(nameof(channelAsInt), channelAsInt, "Invalid channel number.")
            };
        }
        #endregion
    }
}
