/*
 * A sequence node holds optional source settings for one instrument: output state, mode, shape,
 * amplitude, frequency, offset and AC value mode. It shows them in its title and writes a script
 * subroutine that applies them. Setters push each change into the title text, and the mode and
 * shape setters also revalidate and mark the time estimate dirty. BuildScript emits "Sub name …
 * End Sub" with its steps in a fixed order: disable the output if needed, then mode, shape, AC
 * value mode, amplitude and offset, frequency, and finally the output state. When no source device
 * is attached, every capability check counts as supported.
 */
using System;
using System.Linq;
using System.Runtime.Serialization;
using FluentValidation.Results;
using Prism.Ioc;
using PrisaDex.Models.Validators;
using PrisaDex.MCSPlatform.Models;
using PrisaDex.MCSPlatform.Sequence.Extensions;
using PrisaDex.MCSPlatform.Sequence.Interfaces;
using PrisaDex.MCSPlatform.Sequence.ScriptGenerator;
using MCSPlatformCommon.Drivers;
using MCSPlatformCommon.Models;
using PrisaDex.MLInfrastructure;
using PrisaDex.MLInfrastructure.Interfaces;

namespace PrisaDex.Models
{
    /// <summary>
    /// Go to electrical output value. Allows for Mode, Voltage or Current, Output State.
    /// </summary>
    [DataContract(Namespace = "")]
    public sealed class GoToElectricalSourceValueNode : Node
    {
        /// <summary>
        /// Assigned to Name in the constructor; Copy later carries Name over as it stands.
        /// </summary>
        private const string TitleText = "Go To Electrical Source Value";

        /// <summary>
        /// Recreated after deserialization; Validate returns an empty result while it is null.
        /// </summary>
        private GoToElectricalSourceValueNodeValidator validator;

        /// <summary>
        /// Each setting is nullable, and a null value makes BuildScript write no line for that
        /// setting.
        /// </summary>
        private bool? outputState;
        private SourceMode? instrumentSourceMode;
        private SourceShape? instrumentSourceShape;
        private double? amplitudeValueInSourceModeUnits;
        private double? frequencyValueInHertz;
        private double? offsetValueInSourceModeUnits;
        private AcValueMode? instrumentAcValueMode;

        #region Constructors

        public GoToElectricalSourceValueNode()
        {
            // Loading the icon is queued on the dispatcher, so Icon may still be unset when the
            // constructor returns; a malformed pack URI is swallowed so construction never fails
            // on it.
            ContainerLocator.Container.Resolve<IDispatcherService>().BeginInvoke(() =>
            {
                try
                {
                    Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/ElectricalMeasurementsModule;component/Images/GoToElectricalOutput.png"));
                }
                catch (System.UriFormatException)
                {
                    // Do nothing!
                }
            });

            validator = new GoToElectricalSourceValueNodeValidator();
            Name = TitleText;
            IsBranchNode = false;

            // Initialize our node properties
            instrumentSourceMode = null;
            // The fields are assigned directly rather than through the setters, so no
            // notification, title update or validation runs during construction.
            instrumentSourceShape = null;
            amplitudeValueInSourceModeUnits = null;
            frequencyValueInHertz = null;
            offsetValueInSourceModeUnits = null;
            instrumentAcValueMode = null;
        }// GoToElectricalSourceValueNode()

        #endregion Constructors

        #region Shared Node Properties

        /// <summary>
        /// For example, with DisplayValue "[No values set]" and an instrument named "SMU1", the
        /// result is base.Title + " [No values set] ('SMU1')"; with no instrument, the suffix is
        /// left off.
        /// </summary>
        public override string Title
        {
            get
            {
                var title = base.Title + " " + DisplayValue;

                if (SelectedInstrument == null)
                    return title;

                return title + " ('" + InstrumentName + "')";
            }
        }

        public override bool CanDelete
        {
            get { return true; }
        }

        public bool IsDefault
        {
            get
            {
                // True only when all seven settings are null; the selected instrument is not
                // considered.
                return !OutputState.HasValue
                && !InstrumentSourceMode.HasValue && !InstrumentSourceShape.HasValue
                && !AmplitudeValueInSourceModeUnits.HasValue && !FrequencyValueInHertz.HasValue
                && !OffsetValueInSourceModeUnits.HasValue && !InstrumentAcValueMode.HasValue;
            }
        }// IsDefault

        #endregion Shared Node Properties

        #region Public Properties

        public DeviceInfo SelectedInstrument
        {
            // The instrument lives as the first entry of DeviceMetadata, so this returns null when
            // that list is empty.
            get { return DeviceMetadata.FirstOrDefault(); }
            set
            {
                // The list is cleared first, so it holds at most one instrument, and assigning
                // null leaves it empty.
                DeviceMetadata.Clear();
                if (value != null)
                {
                    DeviceMetadata.Add(value);
                }

                RaisePropertyChanged("SelectedInstrument");
                // Validation runs before the title refresh because DisplayValue returns
                // "[Invalid]" whenever HasErrors is set.
                ValidateModel();
                UpdateTitle();
            }
        }// SelectedInstrument

        [DataMember]
        public bool? OutputState
        {
            get { return outputState; }
            // Unlike the other settings, it neither refreshes the title nor revalidates, and
            // DisplayValue never shows it.
            set { SetProperty(ref outputState, value); }
        }// OutputState

        [DataMember]
        public SourceMode? InstrumentSourceMode
        {
            get { return instrumentSourceMode; }
            set
            {
                // The follow-up work runs only when SetProperty reports a change; DisplayUnits is
                // notified because it is derived from the mode.
                if (SetProperty(ref instrumentSourceMode, value))
                {
                    RaisePropertyChanged("DisplayUnits");
                    UpdateTitle();
                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }

        [DataMember]
        public SourceShape? InstrumentSourceShape
        {
            get { return instrumentSourceShape; }
            set
            {
                // Shape affects validation and the time estimate but not the units, so
                // DisplayUnits is not raised here.
                if (SetProperty(ref instrumentSourceShape, value))
                {
                    UpdateTitle();
                    TimeEstimateDirty = true;
                    ValidateModel();
                }
            }
        }// InstrumentSourceShape

        [DataMember]
        public double? AmplitudeValueInSourceModeUnits
        {
            get { return amplitudeValueInSourceModeUnits; }
            set
            {
                // Amplitude, frequency, offset and AC value mode only refresh the title; they do
                // not revalidate or mark the time estimate dirty.
                if (SetProperty(ref amplitudeValueInSourceModeUnits, value))
                {
                    UpdateTitle();
                }
            }
        }// AmplitudeValueInSourceModeUnits

        [DataMember]
        public double? FrequencyValueInHertz
        {
            get { return frequencyValueInHertz; }
            set
            {
                if (SetProperty(ref frequencyValueInHertz, value))
                {
                    UpdateTitle();
                }
            }
        }// FrequencyValueInHertz

        [DataMember]
        public double? OffsetValueInSourceModeUnits
        {
            get { return offsetValueInSourceModeUnits; }
            set
            {
                if (SetProperty(ref offsetValueInSourceModeUnits, value))
                {
                    UpdateTitle();
                }
            }
        }// OffsetValue

        /// <summary>
        /// Serialized both as a DataMember and through a dedicated Newtonsoft converter;
        /// DisplayValue does not show it, even though the setter refreshes the title.
        /// </summary>
        [DataMember]
        [Newtonsoft.Json.JsonConverter(typeof(AcValueModeJsonConverter))]
        public AcValueMode? InstrumentAcValueMode
        {
            get { return instrumentAcValueMode; }
            set
            {
                if (SetProperty(ref instrumentAcValueMode, value))
                {
                    UpdateTitle();
                }
            }
        }

        public string DisplayUnits
        {
            get
            {
                // "V" for Voltage and "A" for Current; a null mode or any other mode falls through
                // to "units".
                switch (InstrumentSourceMode)
                {
                    case SourceMode.Voltage:
                        return "V";
                    case SourceMode.Current:
                        return "A";
                }

                return "units";
            }
        }

        public string DisplayValue
        {
            get
            {
                // Invalid nodes show no values at all, even when some are set.
                if (HasErrors)
                {
                    return "[Invalid]";
                }
                else
                {
                    string str = string.Empty;

                    // The parts are built in a fixed order: amplitude with units, mode
                    // description, shape, frequency, then offset, each followed by ", " except the
                    // offset.
                    if (AmplitudeValueInSourceModeUnits != null)
                    {
                        // With no mode chosen, the amplitude carries the fallback suffix "units".
                        str = UnitUserControlHelper.GetTextValueHelper(AmplitudeValueInSourceModeUnits, 4, value => value) + DisplayUnits + ", ";
                    }

                    if (InstrumentSourceMode != null)
                    {
                        str += EnumExtensions.GetDescription(InstrumentSourceMode) + ", ";
                    }

                    if (InstrumentSourceShape != null)
                    {
                        // A sine shape is shown as "AC"; other shapes use their enum description.
                        str += (InstrumentSourceShape == SourceShape.Sine ? "AC" : EnumExtensions.GetDescription(InstrumentSourceShape)) + ", ";
                    }

                    // A null shape is not Dc, so frequency and offset are still shown when no
                    // shape has been chosen.
                    if (InstrumentSourceShape != SourceShape.Dc)
                    {
                        if (FrequencyValueInHertz != null)
                        {
                            var output = UnitUserControlHelper.GetTextValueHelper(FrequencyValueInHertz, 3, value => value);
                            str += output + "Hz, ";
                        }

                        if (OffsetValueInSourceModeUnits != null)
                        {
                            var output = UnitUserControlHelper.GetTextValueHelper(OffsetValueInSourceModeUnits, 3, value => value);
                            str += "Offset " + output + DisplayUnits;
                        }
                    }

                    // Reached when nothing was appended, for example when only OutputState or
                    // InstrumentAcValueMode is set.
                    if (str == string.Empty)
                    {
                        return "[No values set]";
                    }
                    else
                    {
                        // TrimEnd removes every trailing space and comma, so a string ending in
                        // "…, " loses its final separator.
                        str = str.TrimEnd(' ', ',');
                        return str;
                    }
                }
            }
        }// DisplayValue

        /// <summary>
        /// Falls back to "Source" when there is no instrument or its Name is null, so the script
        /// then addresses "Source.".
        /// </summary>
        private string InstrumentName => SelectedInstrument?.Name ?? "Source";

        /// <summary>
        /// Null when no instrument is selected or its device is not an ISource; the capability
        /// flags in BuildScript then treat everything as supported.
        /// </summary>
        private ISource Device => SelectedInstrument?.Device as ISource;

        #endregion Public Properties

        #region Script Generation

        public override void BuildScript(IScriptBuilder scriptBuilder)
        {
            // The name includes ScriptFriendlyAddress, so each node gets its own subroutine.
            var subroutineName = $"GoToElectricalSourceValue_{ScriptFriendlyAddress}";

            this.AssembleNodeCode(scriptBuilder, subroutineName);

            // The body is appended to the builder's Subroutines text, while indentation is tracked
            // on scriptBuilder itself.
            var sb = scriptBuilder.Subroutines;

            void BuildScriptGuts()
            {
                string s;
                var isAcSupported = Device == null || Device.IsAcSupported;
                var isCurrentSource = Device == null || Device.IsCurrentSource;
                var isVoltageSource = Device == null || Device.IsVoltageSource;
                // Mode switching and the If/Else branch are written only for a source that is both
                // current-capable and voltage-capable. For a voltage-only device, isCurrentSource
                // is false, so only the VoltageAmplitude and VoltageDcOffset lines appear.
                var isCurrentOrVoltageSource = isCurrentSource && isVoltageSource;

                /********************** SET OUTPUT STATE *********************/
                if (OutputState != null && (InstrumentSourceMode != null || InstrumentSourceShape != null || AmplitudeValueInSourceModeUnits != null
                    || FrequencyValueInHertz != null || OffsetValueInSourceModeUnits != null))
                {
                    // "Sometimes, if you turn on the output and don't command a voltage, 
                    //  it will kick-start the instrument's output to some random value, 
                    //  or carry over the old value from the last acquisition"
                    s = $"{InstrumentName}.OutputEnabled = False".Indent(scriptBuilder.CurrentIndent);
                    // This step is skipped when OutputState is the only setting; in that case only
                    // the final OutputEnabled line is written.
                    sb.Append(s);
                }

                // "Source mode must be set before voltage/current"
                if (InstrumentSourceMode != null && isCurrentOrVoltageSource)
                {
                    // nameof never touches Device at run time, so this line is safe to build when
                    // Device is null.
                    s = $"{InstrumentName}.{nameof(Device.SourceMode)} = {nameof(SourceMode)}.{InstrumentSourceMode}".Indent(scriptBuilder.CurrentIndent);
                    sb.Append(s);
                }

                if (InstrumentSourceShape != null && isAcSupported)
                {
                    // The shape is written only for AC-capable sources; for DC-only sources it is
                    // dropped from the script, though it still appears in DisplayValue.
                    s = $"{InstrumentName}.{nameof(Device.Shape)} = {nameof(SourceShape)}.{InstrumentSourceShape}".Indent(scriptBuilder.CurrentIndent);
                    sb.Append(s);
                }

                // Only set the source's AC value mode when the source supports AC,
                // among other conditions.
                if (isAcSupported)
                {
                    // A null shape is not Dc, so an explicit AC value mode is written when no
                    // shape is chosen.
                    if (InstrumentAcValueMode != null && InstrumentSourceShape != SourceShape.Dc)
                    {
                        s = $"{InstrumentName}.{nameof(Device.AcValueMode)} = {nameof(AcValueMode)}.{InstrumentAcValueMode}".Indent(scriptBuilder.CurrentIndent);
                        sb.Append(s);
                    }
                    else if (InstrumentAcValueMode == null && InstrumentSourceShape != null && Device != null && Device.Connected)
                    {
                        // With no AC mode chosen but a shape set on a connected device, the
                        // device's current AcValueMode, read now, is fixed into the script as a
                        // literal.
                        s = $"{InstrumentName}.{nameof(Device.AcValueMode)} = {nameof(AcValueMode)}.{Device?.AcValueMode}"
                            .Indent(scriptBuilder.CurrentIndent);
                        sb.Append(s);
                    }
                }

                // Amplitude alone is enough to enter this block, but an offset counts only when
                // the shape is not Dc.
                if (AmplitudeValueInSourceModeUnits != null || (OffsetValueInSourceModeUnits != null && InstrumentSourceShape != SourceShape.Dc))
                {
                    if (isCurrentOrVoltageSource)
                    {
                        // "Source mode must be set before voltage/current"
                        s = $"If {InstrumentName}.{nameof(Device.SourceMode)} = {nameof(SourceMode)}.{SourceMode.Current} Then";
                        sb.Append(s.Indent(scriptBuilder.CurrentIndent));
                        scriptBuilder.Indent();
                    }

                    if (isCurrentSource)
                    {
                        if (AmplitudeValueInSourceModeUnits != null)
                        {
                            // Invariant formatting keeps '.' as the decimal separator, so 1.5
                            // never becomes "1,5" on other cultures.
                            s = FormattableString.Invariant($"{InstrumentName}.{nameof(Device.CurrentAmplitude)} = {AmplitudeValueInSourceModeUnits}");
                            sb.Append(s.Indent(scriptBuilder.CurrentIndent));
                        }

                        if (OffsetValueInSourceModeUnits != null && InstrumentSourceShape != SourceShape.Dc && isAcSupported)
                        {
                            s = FormattableString.Invariant($"{InstrumentName}.{nameof(Device.CurrentDcOffset)} = {OffsetValueInSourceModeUnits}");
                            sb.Append(s.Indent(scriptBuilder.CurrentIndent));
                        }
                    }

                    if (isCurrentOrVoltageSource)
                    {
                        // Each Indent here is matched by an UnIndent in the same
                        // isCurrentOrVoltageSource case, so the indentation level is back where it
                        // started after End If.
                        scriptBuilder.UnIndent();
                        sb.Append("Else".Indent(scriptBuilder.CurrentIndent));
                        scriptBuilder.Indent();
                    }

                    if (isVoltageSource)
                    {
                        if (AmplitudeValueInSourceModeUnits != null)
                        {
                            s = FormattableString.Invariant($"{InstrumentName}.{nameof(Device.VoltageAmplitude)} = {AmplitudeValueInSourceModeUnits}");
                            sb.Append(s.Indent(scriptBuilder.CurrentIndent));
                        }

                        if (OffsetValueInSourceModeUnits != null && InstrumentSourceShape != SourceShape.Dc && isAcSupported)
                        {
                            s = FormattableString.Invariant($"{InstrumentName}.{nameof(Device.VoltageDcOffset)} = {OffsetValueInSourceModeUnits}");
                            sb.Append(s.Indent(scriptBuilder.CurrentIndent));
                        }
                    }

                    if (isCurrentOrVoltageSource)
                    {
                        scriptBuilder.UnIndent();
                        sb.AppendLine("End If".Indent(scriptBuilder.CurrentIndent));
                    }
                }

                // Frequency needs an AC-capable device and a shape other than Dc; a null shape
                // passes.
                if (FrequencyValueInHertz != null && isAcSupported && InstrumentSourceShape != SourceShape.Dc)
                {
                    // Suppress: Frequency is most likely in Hz, just use Hz
                    s = FormattableString.Invariant($"{InstrumentName}.{nameof(Device.Frequency)} = {FrequencyValueInHertz}").Indent(scriptBuilder.CurrentIndent);
                    sb.Append(s);
                }

                if (OutputState != null)
                {
                    // Written last, so the output is enabled only after every value has been
                    // applied; a bool formats as "True" or "False", which matches the literal used
                    // in the first step.
                    s = $"{InstrumentName}.{nameof(Device.OutputEnabled)} = {OutputState.Value}".Indent(scriptBuilder.CurrentIndent);
                    sb.Append(s);
                }
            }
            // Build the subroutine call
            sb.AppendLine();
            sb.AppendLine($"Sub {subroutineName}");
            // The indent raised here applies to every line BuildScriptGuts writes and is undone
            // before "End Sub".
            scriptBuilder.Indent();

            BuildScriptGuts();

            scriptBuilder.UnIndent();
            sb.AppendLine("End Sub");
        }// BuildScript()

        #endregion Script Generation

        #region Copy & Cloning

        public override bool Equals(Node model)
        {
            // The base comparison runs first, and only after it passes is model cast to this type
            // and its settings compared.
            if (!base.Equals(model))
            {
                return false;
            }

            GoToElectricalSourceValueNode that = (GoToElectricalSourceValueNode)model;
            // Nullable enums and bools compare equal when both are null; doubles go through
            // MathHelper.AreEqual, and the selected instrument is not compared here.
            return OutputState == that.OutputState
                && InstrumentSourceMode == that.InstrumentSourceMode
                && InstrumentSourceShape == that.InstrumentSourceShape
                && InstrumentAcValueMode == that.InstrumentAcValueMode
                && MathHelper.AreEqual(AmplitudeValueInSourceModeUnits, that.AmplitudeValueInSourceModeUnits)
                && MathHelper.AreEqual(FrequencyValueInHertz, that.FrequencyValueInHertz)
                && MathHelper.AreEqual(OffsetValueInSourceModeUnits, that.OffsetValueInSourceModeUnits);
        }// Equals()

        public bool Equals(GoToElectricalSourceValueNode other)
        {
            // Forwards to the Node override so both overloads give the same answer.
            return Equals((Node)other);
        }// Equals()

        public GoToElectricalSourceValueNode Copy()
        {
            // The object initializer runs the public setters, so the copy raises its own
            // notifications, validation and title updates, and its constructor creates a fresh
            // validator and queues a fresh icon load.
            return new GoToElectricalSourceValueNode
            {
                // Base Node fields
                Id = Id,
                Pinned = Pinned,
                Name = Name,

                // Node fields
                SelectedInstrument = SelectedInstrument,

                OutputState = OutputState,
                InstrumentSourceMode = InstrumentSourceMode,
                InstrumentSourceShape = InstrumentSourceShape,
                InstrumentAcValueMode = InstrumentAcValueMode,
                AmplitudeValueInSourceModeUnits = AmplitudeValueInSourceModeUnits,
                FrequencyValueInHertz = FrequencyValueInHertz,
                OffsetValueInSourceModeUnits = OffsetValueInSourceModeUnits,
            };
        }// Copy()

        public override Node CopyNode()
        {
            // The Node-typed entry point simply returns the typed Copy.
            return Copy();
        }// Copy()

        #endregion Copy & Cloning

        #region Validation

        /// <summary>
        /// FluentValidation's empty ValidationResult has no errors, so a node without a validator
        /// counts as valid.
        /// </summary>
        protected override ValidationResult Validate() => validator?.Validate(this) ?? new ValidationResult();

        /// <summary>
        /// DataContract deserialization skips the constructor, so the validator is created here.
        /// </summary>
        [OnDeserialized]
        private void OnDeserialized(StreamingContext c)
        {
            validator = new GoToElectricalSourceValueNodeValidator();
        }

        #endregion Validation

    } // class GoToElectricalSourceValueNode

} // namespace PrisaDex.Models
