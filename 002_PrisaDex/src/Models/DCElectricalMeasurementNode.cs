/*
 * Generates script text for one DC meter reading (current, voltage or resistance) and describes
 * the one-column result table that reading fills. BuildScript writes an init subroutine, called at
 * the start of main, that declares the node's results variable and can show it as a table. It then
 * writes a measurement subroutine that sets the meter's function and settle timeout only when they
 * differ, waits while the meter settles if the timeout is positive, and passes one Read(0) value
 * to the write call. Changing the meter choice asks the metadata service to rebuild result
 * metadata, and the property setters, Copy and deserialization re-run validation or restore the
 * validator.
 */
using System;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Serialization;
using System.Windows.Media;
using FluentValidation.Results;
using PrisaDex.Enums;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using static PrisaDex.MCSPlatform.Sequence.Constants;
using static PrisaDex.MCSPlatform.Sequence.ScriptGenerator.ScriptHelpers;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using PrisaDex.Models.Validators;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Models;

namespace PrisaDex.Models
{
    [DataContract(Namespace = "")]
    public class DCElectricalMeasurementNode : NodeWithResults
    {
        private const string TitleText = "DC Electrical Measurement";
        /// <summary>
        /// Table creation starts enabled; IsDefault compares the current flag against this value.
        /// </summary>
        private readonly bool defaultShouldCreateTable = true;
        private MeterValues meterValueChoice;
        private bool shouldCreateTable;
        private double settleTimeout;
        /// <summary>
        /// Held here so the MeterValueChoice setter can request a metadata rebuild; while it is
        /// null the rebuild is skipped.
        /// </summary>
        private IMeasurementResultsMetadataService measurementResultsMetadataService;
        private DCElectricalMeasurementNodeValidator validator;

        public DCElectricalMeasurementNode()
        {
            // Created before any property is set, because the setters call ValidateModel, which
            // reaches Validate.
            validator = new DCElectricalMeasurementNodeValidator();
            IsBranchNode = false;
            Icon = (ImageSource)ImageResourceLoader.LoadBitmapFromAssembly("MCSPlatform.Sequence", "MeasurementNode.png");
            Name = TitleText;
            ShouldCreateTable = defaultShouldCreateTable;
        }

        public override bool IsSingleRowMeasurement => true;

        [DataMember]
        public MeterValues MeterValueChoice
        {
            get => meterValueChoice;
            set
            {
                // The follow-up work runs only when SetProperty reports a changed value, so
                // assigning the same choice again does nothing more.
                if (SetProperty(ref meterValueChoice, value))
                {
                    ValidateModel();
                    TimeEstimateDirty = true;
                    measurementResultsMetadataService?.RebuildMetadata(ScriptGroupId);
                    // The unit text is derived from this choice, so its change is announced along
                    // with it.
                    RaisePropertyChanged(nameof(IndicationUnits));
                }
            }
        }

        [DataMember]
        public bool ShouldCreateTable
        {
            get => shouldCreateTable;
            set => SetProperty(ref shouldCreateTable, value);
        }
        public bool IsDefault => ShouldCreateTable == defaultShouldCreateTable;

        public virtual DeviceInfo SelectedInstrument
        {
            // The instrument is stored as the first entry of DeviceMetadata; the setter clears the
            // list first, so it leaves at most one entry, and null leaves it empty.
            get => DeviceMetadata.FirstOrDefault();
            set
            {
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }
                ValidateModel();
                RaisePropertyChanged();
            }
        }

        [DataMember]
        public double SettleTimeout
        {
            get => settleTimeout;
            set
            {
                // Unlike the other setters there is no equality check, so every assignment
                // validates and raises a notification.
                settleTimeout = value;
                ValidateModel();
                RaisePropertyChanged();
            }
        }

        public override IMeasurementResultsMetadataService MeasurementResultsMetadataService
        {
            set
            {
                measurementResultsMetadataService = value;
                base.MeasurementResultsMetadataService = value;
            }
        }

        /// <summary>
        /// Values other than the three listed give an empty unit, which makes a column header such
        /// as "X ()".
        /// </summary>
        private string IndicationUnits
        {
            get
            {
                switch (MeterValueChoice)
                {
                    case MeterValues.Current:
                        return "A";
                    case MeterValues.Voltage:
                        return "V";
                    case MeterValues.Resistance:
                        return "Ω";
                    default:
                        return string.Empty;
                }
            }
        }

        /// <summary>
        /// Used as the instrument identifier in the generated script, falling back to "Meter" when
        /// no instrument is selected.
        /// </summary>
        private string InstrumentName => SelectedInstrument?.Name ?? "Meter";


        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            base.BuildScript(scriptBuilder);
            // The results variable is named from this node's address, so each node gets its own
            // variable.
            var globalMeasurementResults = this.FindOrDeclareMeasurementResults(scriptBuilder, GetMeasurementResultsVariableName());

            var initSubroutineName = BuildInitSubroutine(scriptBuilder, globalMeasurementResults);
            // The init call goes into the start of main, so the results are declared before any
            // node code runs.
            scriptBuilder.StartOfMain.AppendLine($"Call {initSubroutineName}");

            var executeSubroutineName = AssembleSubroutine(scriptBuilder, globalMeasurementResults);
            var executeSubCallString = this.AssembleSubCall(scriptBuilder, executeSubroutineName);
            this.AssembleNodeCode(scriptBuilder, executeSubCallString);
        }

        public override void BuildMeasurementResultsMetadata(IMeasurementResultsMetadataBuilder metadataBuilder)
        {
            var measurementResultsVariableName = GetMeasurementResultsVariableName();
            var friendlyName = $"{TitleText} {CurrentAddress} results";
            // For Voltage this gives a column named "Voltage" with the header "Voltage (V)".
            var columnInfo = new ColumnInfo(Id, MeterValueChoice.ToString(), MeterValueChoice.ToDataType(), $"{MeterValueChoice} ({IndicationUnits})");
            var resultsMetadata = this.GetMeasurementResultsMetadata(ScriptFriendlyAddress, friendlyName, measurementResultsVariableName, metadataBuilder.Loops, columnInfo);
            metadataBuilder.AddMetadata(resultsMetadata);
        }
        public override Node CopyNode()
        {
            return Copy();
        }

        public override bool Equals(Node model)
        {
            if (!base.Equals(model))
            {
                return false;
            }

            if (model is DCElectricalMeasurementNode other)
            {
                // The settle timeout is compared with MathHelper.AreEqual rather than ==, and the
                // device list is compared with its own Equals.
                return DeviceMetadata.Equals(other.DeviceMetadata) &&
                    MeterValueChoice==other.MeterValueChoice &&
                    ShouldCreateTable == other.ShouldCreateTable &&
                    MathHelper.AreEqual(SettleTimeout, other.SettleTimeout);
            }

            return false;
        }

        public bool Equals(DCElectricalMeasurementNode other)
        {
            return Equals((Node)other);
        }

        public DCElectricalMeasurementNode Copy()
        {
            // The initializer goes through the setters, so each one validates; SelectedInstrument
            // passes the same DeviceInfo reference to the copy.
            DCElectricalMeasurementNode copy = new DCElectricalMeasurementNode()
            {
                MeterValueChoice = MeterValueChoice,
                ShouldCreateTable = ShouldCreateTable,
                SelectedInstrument = SelectedInstrument,
                SettleTimeout = SettleTimeout
            };
            // Base-class state is copied after the node's own properties, and the copy is
            // validated once more at the end.
            CopyHelper(copy);
            copy.ValidateModel();
            return copy;
        }

        protected override ValidationResult Validate()
        {
            // A missing validator gives an empty ValidationResult instead of an exception.
            return validator?.Validate(this) ?? new ValidationResult();
        }

        private string GetMeasurementResultsVariableName()
        {
            // An address of "1_2" gives the name "dcElectricalMeasurement_1_2".
            return $"dcElectricalMeasurement_{ScriptFriendlyAddress}";
        }

        private string BuildInitSubroutine(IScriptBuilder scriptBuilder, IVariableInfo globalMeasurementResults)
        {
            // The name includes "()", so both the "Sub" line here and the "Call" line in
            // BuildScript carry the parentheses.
            var subroutineName = $"InitDCElectricalMeasurement_{ScriptFriendlyAddress}()";

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Sub {subroutineName}");
            scriptBuilder.Indent();

            scriptBuilder.Subroutines.Append(Indent(FormattableString.Invariant($"Script.{nameof(IScript.SetRunningStep)}(\"{CurrentAddress}\")"), scriptBuilder.CurrentIndent));

            // The script builder is passed as the metadata builder, and the metadata just added is
            // read back with Last, so this depends on AddMetadata appending at the end.
            BuildMeasurementResultsMetadata(scriptBuilder);
            var metadata = scriptBuilder.MeasurementResultsMetadata.Last();
            DeclareMeasurementResult(scriptBuilder, globalMeasurementResults.Name, metadata.Name, metadata.Columns);
            // ShowTable is emitted only when the table flag is set; the results are declared
            // either way.
            if (ShouldCreateTable)
            {
                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.Append(Indent($"Script.{nameof(IScript.ShowTable)}({globalMeasurementResults.Name})", scriptBuilder.CurrentIndent));
            }

            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");
            return subroutineName;
        }

        private string AssembleSubroutine(IScriptBuilder scriptBuilder, VariableInfo globalMeasurementResults)
        {
            var subroutineName = "DoDCElectricalMeasurement_" + ScriptFriendlyAddress;
            // The helper supplies the call prefix and the write subroutine name; this method
            // writes the body of writeSub but returns subroutineName.
            this.BuildColumnMeasurementScriptElements(scriptBuilder, globalMeasurementResults, subroutineName, out var callSub, out var writeSub);

            scriptBuilder.Subroutines.AppendLine();
            scriptBuilder.Subroutines.AppendLine($"Sub {writeSub}");
            scriptBuilder.Indent();

            // Any other meter value throws ArgumentOutOfRangeException while the script is being
            // generated, not when it runs.
            var measureFunction = MeterValueChoice == MeterValues.Voltage
               ? nameof(MeasureFunction.Voltage)
               : MeterValueChoice == MeterValues.Current
               ? nameof(MeasureFunction.Current)
               : MeterValueChoice == MeterValues.Resistance
               ? nameof(MeasureFunction.Resistance)
               : throw new ArgumentOutOfRangeException();

            // The emitted script switches the meter function only when it differs from the current
            // one.
            var statement = $"If {InstrumentName}.{nameof(IMultimeter.MeasureFunction)} <> {nameof(MeasureFunction)}.{measureFunction} Then";
            scriptBuilder.Subroutines.Append(Indent(statement, scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            statement = $"{InstrumentName}.{nameof(IMultimeter.MeasureFunction)} = {nameof(MeasureFunction)}.{measureFunction}";
            scriptBuilder.Subroutines.Append(Indent(statement, scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(Indent("End If", scriptBuilder.CurrentIndent));
            scriptBuilder.Subroutines.AppendLine();
            // This uses the field directly and formats it with the invariant culture, so 0.5 is
            // written as "0.5" whatever the machine's locale.
            statement = FormattableString.Invariant($"If {InstrumentName}.{nameof(IMultimeter.SettleTimeout)} <> {settleTimeout} Then");

            scriptBuilder.Subroutines.Append(Indent(statement, scriptBuilder.CurrentIndent));
            scriptBuilder.Indent();
            statement = FormattableString.Invariant($"{InstrumentName}.{nameof(IMultimeter.SettleTimeout)} = {settleTimeout}");
            scriptBuilder.Subroutines.Append(Indent(statement, scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.Append(Indent("End If", scriptBuilder.CurrentIndent));

            // The wait loop is emitted only for a positive timeout; its empty body keeps polling
            // IsSettling until it turns false.
            if (SettleTimeout > 0)
            {
                scriptBuilder.Subroutines.AppendLine();
                scriptBuilder.Subroutines.Append(Indent("While(" + InstrumentName + $".{nameof(IMultimeter.IsSettling)})", scriptBuilder.CurrentIndent));

                scriptBuilder.Subroutines.Append(Indent("End While", scriptBuilder.CurrentIndent));

            }
            scriptBuilder.Subroutines.AppendLine();
            // The closing parenthesis after Read(0) ends the call that the callSub prefix opens.
            scriptBuilder.Subroutines.Append(Indent(callSub + FormattableString.Invariant($"{InstrumentName}.{nameof(IMultimeter.Read)}(0))"), scriptBuilder.CurrentIndent));
            scriptBuilder.UnIndent();
            scriptBuilder.Subroutines.AppendLine("End Sub");
            return subroutineName;
        }

        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            // Data-contract deserialization does not run the constructor, so the validator is
            // recreated here and Name is set back to the title.
            if (validator == null)
            {
                validator = new DCElectricalMeasurementNodeValidator();
            }
            Name = TitleText;
        }
    }
}
