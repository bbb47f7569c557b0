/*
 * Validates an M81 signal-analysis node. The constructor first adds base checks for the
 * instrument, measure function and matching range. It then builds range checks per acquisition
 * mode, cross-field frequency checks, a filter and collection-mode check, and a signal-units
 * check. Most rules are gated by When conditions on AcquisitionType or a section's SettingType. As
 * a result, settings belonging to an inactive mode or a non-custom section are not checked.
 */
using FluentValidation;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MLInfrastructure;
using MCSPlatformCommon.Drivers;

namespace PrisaDex.MeasurementSteps.Validators
{
    public class M81SignalAnalysisNodeValidator : FluentValidator<M81SignalAnalysisNode>
    {
        public M81SignalAnalysisNodeValidator()
        {
            // Counting the metadata entries requires at least one selected instrument. With zero
            // entries, the instrument-not-selected message is reported.
            RuleFor(n => n.DeviceMetadata.Count)
                .Must(count => count > 0)
                .WithMessage(McsPlatformResources.Instrument_NotSelected);

            RuleFor(n => n.MeasureFunction)
                .NotNull()
                .WithMessage(McsPlatformResources.MeasureFunction_Null);

            // A range is required only for the function that uses it: the current range when
            // measuring current and the voltage range when measuring voltage. The other range may
            // stay null.
            RuleFor(n => n.CurrentRange)
                .NotNull()
                .When(n => n.MeasureFunction.GetValueOrDefault() == MeasureFunction.Current)
                .WithMessage(McsPlatformResources.CurrentRange_Null);

            RuleFor(n => n.VoltageRange)
                .NotNull()
                .When(n => n.MeasureFunction == MeasureFunction.Voltage)
                .WithMessage(McsPlatformResources.VoltageRange_Null);

            BuildSignalAnalysisRules();
            BuildSignalCollectionRules();
            BuildOtherSettingsRules();
        }

        private void BuildSignalAnalysisRules()
        {
            // Each range below is inclusive and is checked only for the acquisition or setting
            // type that uses it. The bounds passed to string.Format are formatted into the message
            // once, when the validator is constructed.
            RuleFor(n => n.MinimumFrequencyInHz)
                .InclusiveBetween(0.01, 500)
                .When(n => n.AcquisitionType == AcquisitionType.FrequencyBased)
                .WithMessage(string.Format(MeasurementStepResources.MinimumFrequency_OutOfRange, 0.01, 500));
            
            RuleFor(n => n.MaximumFrequencyInHz)
                .InclusiveBetween(1,2500)
                .When(n => n.AcquisitionType == AcquisitionType.FrequencyBased)
                .WithMessage(string.Format(MeasurementStepResources.MaximumFrequency_OutOfRange, 1, 2500));

            RuleFor(n => n.StepFrequencyInHz)
                .InclusiveBetween(0.01,100)
                .When(n => n.AcquisitionType == AcquisitionType.FrequencyBased)
                    .WithMessage(string.Format(MeasurementStepResources.StepFrequency_OutOfRange, 0.01, 100));

            RuleFor(n => n.FourierTransformAverages)
                .InclusiveBetween(1,1000)
                .When(n => n.AcquisitionType == AcquisitionType.FrequencyBased)
                .WithMessage(string.Format(MeasurementStepResources.FourierTransformAverages_OutOfRange, 1, 1000));

            // Time-based acquisition checks its own set of values: sampling time of 0.0002–0.5 s,
            // total measurement time of 0.001–100000 s, and 1–1000 Fourier-transform segments.
            RuleFor(n => n.SamplingTimeInSeconds)
                .InclusiveBetween(0.0002, 0.5)
                .When(n => n.AcquisitionType == AcquisitionType.TimeBased)
                .WithMessage(string.Format(MeasurementStepResources.SamplingTime_OutOfRange, 0.0002, 0.5));
            
            RuleFor(n => n.MeasurementTimeInSeconds)
                .InclusiveBetween(0.001, 100000)
                .When(n => n.AcquisitionType == AcquisitionType.TimeBased)
                .WithMessage(string.Format(MeasurementStepResources.MeasurementTime_OutOfRange, 0.001, 100000));

            RuleFor(n => n.FourierTransformSegments)
                .InclusiveBetween(1, 1000)
                .When(n => n.AcquisitionType == AcquisitionType.TimeBased)
                .WithMessage(string.Format(MeasurementStepResources.FourierTransformSegments_OutOfRange, 1, 1000));

            // Moving average and bucket count are limited only when signal processing uses custom
            // settings. The pre-amp gain is limited only when other settings are custom.
            RuleFor(n => n.MovingAverage)
                .InclusiveBetween(1,1000)
                .When(n => n.SignalProcessingSettingType == SettingType.Custom)
                .WithMessage(string.Format(MeasurementStepResources.MovingAverage_OutOfRange, 1, 1000));

            RuleFor(n => n.BucketCount)
                .InclusiveBetween(1,1000)
                .When(n => n.SignalProcessingSettingType == SettingType.Custom)
                .WithMessage(string.Format(MeasurementStepResources.BucketCount_OutOfRange, 1, 1000));

            RuleFor(n => n.ExternalPreAmpGain)
                .InclusiveBetween(0.000001,1000000)
                .When(n => n.OtherSettingsSettingType == SettingType.Custom)
                .WithMessage(string.Format(MeasurementStepResources.ExternalPreAmpGain_OutOfRange, 0.000001, 1000000));

            // These cross-field checks apply to frequency-based acquisition, and each comparison
            // uses MathHelper.LessThanOrEqual. The minimum must not exceed the maximum, and the
            // step must exceed neither. Each failure is added separately, so min 50, max 20 and
            // step 30 yield two failures: min above max, and step above max. The step ≤ min check
            // passes in that case.
            RuleFor(n => n)
                .Custom((n, context) =>
                {
                    if(MathHelper.LessThanOrEqual(n.MinimumFrequencyInHz, n.MaximumFrequencyInHz) == false
                    && n.AcquisitionType == AcquisitionType.FrequencyBased)
                    {
                        context.AddFailure(nameof(n.MinimumFrequencyInHz), MeasurementStepResources.MinimumFrequency_LessThanMaxFrequency);
                    }

                    if (MathHelper.LessThanOrEqual(n.StepFrequencyInHz, n.MinimumFrequencyInHz) == false
                    && n.AcquisitionType == AcquisitionType.FrequencyBased)
                    {
                        context.AddFailure(nameof(n.StepFrequencyInHz), MeasurementStepResources.StepFrequency_LessThanMinFrequency);
                    }

                    if (MathHelper.LessThanOrEqual(n.StepFrequencyInHz, n.MaximumFrequencyInHz) == false
                    && n.AcquisitionType == AcquisitionType.FrequencyBased)
                    {
                        context.AddFailure(nameof(n.StepFrequencyInHz), MeasurementStepResources.StepFrequency_LessThanMaxFrequency);
                    }
                });
        }

        /// <summary>
        /// Rejects a custom signal-collection setup that has filters off while the collection mode
        /// is anything other than DC. The failure is attached to DataCollectionMode.
        /// </summary>
        private void BuildSignalCollectionRules()
        {
            RuleFor(n => n)
                .Custom((n, context) =>
                {
                    if(n.Filters == Filters.Off &&
                        (n.DataCollectionMode != DataCollectionMode.DC) &&
                        n.SignalCollectionSettingType == SettingType.Custom )
                    {
                        context.AddFailure(nameof(n.DataCollectionMode), MeasurementStepResources.AutoFilters_DcOnly);
                    }
                });
        }

        private void BuildOtherSettingsRules()
        {
            // Signal units must always be given, regardless of mode. For strings, NotEmpty rejects
            // null, empty and whitespace-only values.
            RuleFor(n => n.SignalUnits)
                .NotEmpty()
                .WithMessage(MeasurementStepResources.SignalUnits_Required);
        }
    }
}
