/*
 * Validates an M81 stream measurement node with FluentValidation rules, registered in three groups
 * by the constructor: instrument selection and module conflicts, streaming limits, and coordinated
 * timing limits. The three module-conflict checks do not add failures to the validation context.
 * Instead they attach tagged display errors to the per-tab source or measure settings, so each
 * message shows on that tab's device selector. Each of these checks first clears its own tag on
 * every tab, so an old error disappears once the conflict is resolved or the mode changes.
 * Streaming rules apply only when stream mode is selected, and coordinated timing rules apply only
 * in swept measurement stream mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FluentValidation;
using PrisaDex.MCSPlatform.Resources;
using PrisaDex.MeasurementSteps.Models;
using PrisaDex.MeasurementSteps.ViewModels;
using PrisaDex.MeasurementSteps.Enums;
using PrisaDex.MLInfrastructure.Models;
using PrisaDex.Sources;
using MCSPlatformCommon.Drivers;
#nullable enable
namespace PrisaDex.MeasurementSteps.Validators
{
    public class M81StreamMeasurementNodeValidator : AbstractValidator<M81StreamMeasurementNode>
    {
        public M81StreamMeasurementNodeValidator()
        {
            BuildModuleConfigurationRules();
            BuildStreamingRules();
            BuildCoordinatedTimingRules();
        }
        /// <summary>
        /// Flags every source tab whose selected sweep device also appears on another source tab,
        /// but only in sweep mode. For example, if tabs 1 and 3 pick the same driver, both tabs get
        /// a "DuplicateSourceModules" error.
        /// </summary>
        private static void MustNotUseSameModuleAsSourceMultipleTimes(M81StreamMeasurementNode model, ValidationContext<M81StreamMeasurementNode> context)
        {
            // Null devices are filtered out, so tabs with no device selected never count as
            // duplicates.
            IEnumerable<IDriver?> sourceModules = model.SourceModules.Values.Select(s => s?.SelectedSweepDevice?.Device).Where(d => d is not null);

            var sourceModuleList = sourceModules.ToList();
            foreach (KeyValuePair<int, M81SourceModuleSettings> mapEntry in model.SourceModules)
            {
                // Clearing happens before the mode and count checks, so leaving sweep mode or
                // removing a duplicate also removes the displayed error.
                mapEntry.Value.ClearExternalDisplayErrors("DuplicateSourceModules");
            }

            if (!model.SweepModeSelected)
                return;
            // With zero or one selected device, no duplicate is possible.
            if (sourceModuleList.Count <= 1)
                return;
            // Drivers are grouped by DriverName and Name joined together. Any group with more than
            // one member is a duplicate.
            var moduleGroups = sourceModuleList.GroupBy(sm => sm!.DriverName + sm.Name);
            foreach (var sourceModuleGroup in moduleGroups)
            {
                if (sourceModuleGroup.Count() <= 1)
                { continue; }

                // Tabs are matched by comparing their device with the group's first driver. Every
                // matching tab receives the error.
                IEnumerable<KeyValuePair<int, M81SourceModuleSettings>> duplicateSourceModules =
                        model.SourceModules.Where(s => s.Value?.SelectedSweepDevice?.Device == sourceModuleGroup.First());

                foreach (var sourceModule in duplicateSourceModules)
                {
                    sourceModule.Value.AddExternalDisplayError(
                        "DuplicateSourceModules",
                        nameof(M81SourceModuleSettings.SelectedSweepDevice),
                        $"{sourceModule.Value.SelectedSweepDeviceName} (Source: Tab {sourceModule.Key}) should not be selected as a source multiple times.");
                }
            }
        }
        /// <summary>
        /// Mirrors the source check for measure tabs. It runs only when stream mode is selected and
        /// uses the "DuplicateMeasureModules" tag.
        /// </summary>
        private static void MustNotUseSameModuleAsMeasureMultipleTimes(M81StreamMeasurementNode model, ValidationContext<M81StreamMeasurementNode> context)
        {
            IEnumerable<IDriver?> measureModules = model.MeasureModules.Values.Select(s => s?.SelectedMeasureDevice?.Device).Where(d => d is not null);

            var measureModuleList = measureModules.ToList();
            foreach (KeyValuePair<int, M81MeasureModuleSettings> mapEntry in model.MeasureModules)
            {
                mapEntry.Value.ClearExternalDisplayErrors("DuplicateMeasureModules");
            }

            if (!model.StreamModeSelected)
                return;
            if (measureModuleList.Count <= 1)
                return;
            // Uses the same DriverName plus Name grouping key as the source check.
            var moduleGroups = measureModuleList.GroupBy(sm => sm!.DriverName + sm.Name);
            foreach (var measureModuleGroup in moduleGroups)
            {
                if (measureModuleGroup.Count() <= 1)
                { continue; }

                IEnumerable<KeyValuePair<int, M81MeasureModuleSettings>> duplicateMeasureModules =
                        model.MeasureModules.Where(s => s.Value?.SelectedMeasureDevice?.Device == measureModuleGroup.First());

                foreach (var measureModule in duplicateMeasureModules)
                {
                    measureModule.Value.AddExternalDisplayError(
                        "DuplicateMeasureModules",
                        nameof(M81MeasureModuleSettings.SelectedMeasureDevice),
                        $"{measureModule.Value.SelectedMeasureDeviceName} (Measure: Tab {measureModule.Key}) should not be selected as a measure multiple times.");
                }
            }
        }
        /// <summary>
        /// Flags a device chosen both as a source and as a measure, but only in swept measurement
        /// stream mode. Source-measure unit drivers are exempt. The tags on both source and measure
        /// tabs are cleared first, for the same reason as in the duplicate checks.
        /// </summary>
        private static void MustNotUseSameModuleAsSourceAndMeasure(M81StreamMeasurementNode model, ValidationContext<M81StreamMeasurementNode> context)
        {
            var sourceModules = model.SourceModules.Values.Select(s => s?.SelectedSweepDevice?.Device).Where(d => d is not null).ToList();
            var measureModules = model.MeasureModules.Values.Select(s => s?.SelectedMeasureDevice?.Device).Where(d => d is not null).ToList();

            foreach (KeyValuePair<int, M81SourceModuleSettings> mapEntry in model.SourceModules)
            {
                mapEntry.Value.ClearExternalDisplayErrors("ModuleUsedAsSourceAndMeasure");
            }
            foreach (KeyValuePair<int, M81MeasureModuleSettings> mapEntry in model.MeasureModules)
            {
                mapEntry.Value.ClearExternalDisplayErrors("ModuleUsedAsSourceAndMeasure");
            }

            if (model.SweepStreamStepMode != SweepStreamStepMode.SweptMeasurementStream)
                return;
            // If either side has no selected device, no overlap is possible.
            if (sourceModules.Count <= 0 || measureModules.Count <= 0)
                return;
            foreach (IDriver? module in sourceModules)
            {
                // M81SourceMeasureUnitDriver been excluded since we are now supporting source-measure SMUs being used for both source and measure. 
                if ((module is M81SourceMeasureUnitDriver) == false)
                {
                    // Contains uses the driver's default equality to find the same device in the
                    // measure list.
                    if (measureModules.Contains(module))
                    {
                        // First returns only the earliest tab on each side that holds this device.
                        // If the device appears on several tabs of one side, only that first tab
                        // shows this error.
                        KeyValuePair<int, M81SourceModuleSettings> sourceMap = model.SourceModules.First(s => s.Value.SelectedSweepDevice?.Device == module);
                        sourceMap.Value.AddExternalDisplayError(
                            "ModuleUsedAsSourceAndMeasure",
                            nameof(M81SourceModuleSettings.SelectedSweepDevice),
                            $"{sourceMap.Value.SelectedSweepDeviceName} (Source: Tab {sourceMap.Key}) should not be selected as both a source and measure.");

                        KeyValuePair<int, M81MeasureModuleSettings> measureMap = model.MeasureModules.First(s => s.Value.SelectedMeasureDevice?.Device == module);
                        measureMap.Value.AddExternalDisplayError(
                            "ModuleUsedAsSourceAndMeasure",
                            nameof(M81MeasureModuleSettings.SelectedMeasureDevice),
                            $"{measureMap.Value.SelectedMeasureDeviceName} (Measure: Tab {measureMap.Key}) should not be selected as both a source and measure.");
                    }
                }
            }
        }
        private void BuildModuleConfigurationRules()
        {
            // An empty device metadata collection is reported as no instrument selected.
            RuleFor(n => n.DeviceMetadata.Count).Must(count => count > 0).WithMessage(McsPlatformResources.Instrument_NotSelected);

            // The invalid-instrument check runs only when an instrument exists and metadata is
            // present, so it never doubles up with the not-selected message.
            RuleFor(n => n.SelectedInstrument).Must(selected => !selected.Invalid).When(node => node.SelectedInstrument != null && node.DeviceMetadata.Count > 0).WithMessage(McsPlatformResources.Instrument_NotPresent);

            // Custom rules receive the whole node because they need both module maps and the
            // current mode.
            RuleFor(node => node).Custom(MustNotUseSameModuleAsSourceMultipleTimes);

            RuleFor(node => node).Custom(MustNotUseSameModuleAsMeasureMultipleTimes);

            RuleFor(node => node).Custom(MustNotUseSameModuleAsSourceAndMeasure);
        }
        private void BuildStreamingRules()
        {
            RuleFor(node => node.FetchItems).NotEmpty().When(node => node.StreamModeSelected).WithMessage("At least one measurement stream parameter must be added.");

            // An upper bound of 10 stream items. The rule above separately requires at least one.
            RuleFor(node => node.FetchItems).Must(fi => fi.Count <= 10).When(node => node.StreamModeSelected).WithMessage("No more than 10 measurement stream parameters can be added.");
            // The rule targets the whole node but is named RowRate, so the failure is reported
            // under that name. The message shows the computed KByteRate against the 200 kbps
            // ceiling, which is inclusive.
            RuleFor(node => node).Must(node => node.KByteRate <= 200d).When(node => node.StreamModeSelected).WithName("RowRate").WithMessage(node => $"This combination of row rate and stream items will result in a data rate of {node.KByteRate}kbps.  The M81 supports a max rate of 200kbps.");
            // Row rate must lie in (0, 5000] Hz. For example, 5000 passes and 0 fails.
            RuleFor(node => node).Must(n => n.RowRate > 0 && n.RowRate <= 5000d).When(node => node.StreamModeSelected).WithName("RowRate").WithMessage("The stream rate must be greater than 0 Hz and less than or equal to 5000 Hz");

            // Averaging time must lie from 0.01 to 600 NPLC, both ends included. "[None]" appears
            // in the message when no instrument is selected.
            RuleFor(node => node.CoordinatedTimingMeasureAveragingTimeInNplc).InclusiveBetween(0.01, 600d).When(node => node.StreamModeSelected).WithMessage(node => $"The measurement averaging time for \"{node.SelectedInstrument?.Name ?? "[None]"}\" must be in the range of 0.01 and 600.0 NPLC.");
        }
        private void BuildCoordinatedTimingRules()
        {
            // Uses the same (0, 5000] Hz bounds as the stream row rate. It is named after the
            // property so the failure maps to it.
            RuleFor(node => node).Must(n => n.CoordinatedTimingStreamRateInHz > 0 && n.CoordinatedTimingStreamRateInHz <= 5000d).When(node => node.SweepStreamStepMode == SweepStreamStepMode.SweptMeasurementStream).WithName(nameof(M81StreamMeasurementNode.CoordinatedTimingStreamRateInHz)).WithMessage("The stream rate must be greater than 0 Hz and less than or equal to 5000 Hz");

            // 0.0002 s equals 200 μs. The rule is inclusive, so exactly 200 μs passes.
            RuleFor(node => node.CoordinatedTimingSourceDwellTimeInSeconds).GreaterThanOrEqualTo(0.0002).When(node => node.SweepStreamStepMode == SweepStreamStepMode.SweptMeasurementStream).WithMessage("The coordinated timing dwell time must be greater than or equal to 200 μs.");
        }
    }
}
