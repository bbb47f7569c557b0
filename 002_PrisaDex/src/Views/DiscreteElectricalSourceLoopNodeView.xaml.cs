/*
 * Code-behind for the discrete electrical source loop editor, which binds to the injected view
 * model and shows or hides the sweep entry controls. Each of the three combo box handlers reruns
 * UpdateAppearance. That method starts every visibility flag at Visible, applies the rules for
 * sweep parameter, loop spacing and source shape in that order, and only then writes the flags to
 * the controls. Because the state is rebuilt from scratch on each call, the layout depends only on
 * the three current selections, not on the order in which they changed.
 */
using PrisaDex.ViewModels;
using MCSPlatformCommon.Drivers;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.Views
{
    public partial class DiscreteElectricalSourceLoopNodeView : UserControl
    {
        public DiscreteElectricalSourceLoopNodeView(DiscreteElectricalSourceLoopNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void UpdateAppearance()
        {
            // Every flag starts at Visible on each call, so a rule that no longer applies leaves
            // no trace from an earlier selection.
            var ampFrequencyVisibility = Visibility.Visible;
            var ampOffsetVisibility = Visibility.Visible;
            var ampAmplitudeRowVisibility = Visibility.Visible;
            var ampAmplitudeDataVisibility = Visibility.Visible;
            var ampAmplitudeUseStartCheckboxVisibility = Visibility.Visible;
            var ampFrequencyEndDataVisibility = Visibility.Visible;
            var ampOffsetEndDataVisibility = Visibility.Visible;
            var ampFrequencyRowVisibility = Visibility.Visible;
            var ampFrequencyStartDataVisibility = Visibility.Visible;
            var ampOffsetStartDataVisibility = Visibility.Visible;
            var stepSizeLabelVisibilty = Visibility.Visible;

            // A combo box with no selection skips its rules entirely and leaves its flags as the
            // other rules set them.
            if (SweepParameterComboBox.SelectedValue != null)
            {
                switch ((SourceSweepParameter)SweepParameterComboBox.SelectedValue)
                {
                    case SourceSweepParameter.Amplitude:
                        ampFrequencyEndDataVisibility = Visibility.Hidden;
                        ampFrequencyStartDataVisibility = Visibility.Hidden;
                        ampOffsetEndDataVisibility = Visibility.Hidden;
                        ampFrequencyRowVisibility = Visibility.Hidden;
                        break;
                    case SourceSweepParameter.Frequency:
                        ampAmplitudeRowVisibility = Visibility.Hidden;
                        ampAmplitudeDataVisibility = Visibility.Hidden;
                        ampOffsetEndDataVisibility = Visibility.Hidden;
                        ampFrequencyEndDataVisibility = Visibility.Hidden;
                        break;
                    case SourceSweepParameter.Offset:
                        ampAmplitudeRowVisibility = Visibility.Hidden;
                        ampAmplitudeDataVisibility = Visibility.Hidden;
                        ampFrequencyRowVisibility = Visibility.Hidden;
                        ampFrequencyStartDataVisibility = Visibility.Hidden;
                        break;
                    default:
                        // Any sweep parameter other than the three handled here throws, so a new
                        // enum member needs its own case.
                        throw new ArgumentOutOfRangeException();
                }
            }

            if (LoopSpacingComboBox.SelectedValue != null)
            {
                // Every spacing other than Linear hides the step-size label together with three
                // other flags.
                if ((SourceSweepSpacing)LoopSpacingComboBox.SelectedValue != SourceSweepSpacing.Linear)
                {
                    ampFrequencyRowVisibility = Visibility.Hidden;
                    ampAmplitudeRowVisibility = Visibility.Hidden;
                    stepSizeLabelVisibilty = Visibility.Hidden;
                    ampOffsetEndDataVisibility = Visibility.Hidden;
                }
            }

            if (SourceShapeComboBox.SelectedValue != null)
            {
                // This rule runs last and uses Collapsed, so it overrides Hidden from the earlier
                // rules, and the affected controls also give up their layout space. Example: with
                // an Amplitude sweep and a DC shape, the frequency row flag becomes Hidden in the
                // switch and then Collapsed here.
                if ((SourceShape)SourceShapeComboBox.SelectedValue == SourceShape.Dc)
                {
                    ampFrequencyVisibility = Visibility.Collapsed;
                    ampOffsetVisibility = Visibility.Collapsed;
                    ampAmplitudeUseStartCheckboxVisibility = Visibility.Collapsed;
                    ampFrequencyStartDataVisibility = Visibility.Collapsed;
                    ampFrequencyEndDataVisibility = Visibility.Collapsed;
                    ampFrequencyRowVisibility = Visibility.Collapsed;
                    ampOffsetStartDataVisibility = Visibility.Collapsed;
                    ampOffsetEndDataVisibility = Visibility.Collapsed;
                }
            }

            // Controls are written only here, after every rule has run; several controls share one
            // flag, so those controls always show or hide together.
            FrequencyLabel.Visibility = ampFrequencyVisibility;
            OffsetLabel.Visibility = ampOffsetVisibility;
            UseAmplitudeStartingValueCheckbox.Visibility = ampAmplitudeUseStartCheckboxVisibility;
            AmplitudeEndingValueEntryControl.Visibility = ampAmplitudeDataVisibility;
            AmplitudeStepSizeEntryControl.Visibility = ampAmplitudeRowVisibility;
            UseFrequencyStartingValueCheckbox.Visibility = ampAmplitudeUseStartCheckboxVisibility;
            FrequencyStartingValueEntryControl.Visibility = ampAmplitudeUseStartCheckboxVisibility;
            FrequencyEndingValueEntryControl.Visibility = ampFrequencyStartDataVisibility;
            FrequencyStepSizeEntryControl.Visibility = ampFrequencyRowVisibility;
            UseOffsetStartingValueCheckbox.Visibility = ampOffsetStartDataVisibility;
            OffsetStartingValueEntryControl.Visibility = ampOffsetStartDataVisibility;
            OffsetEndingValueEntryControl.Visibility = ampFrequencyEndDataVisibility;
            OffsetStepSizeEntryControl.Visibility = ampOffsetEndDataVisibility;
            StepSizeLabel.Visibility = stepSizeLabelVisibilty;
        }

        /// <summary>
        /// Each handler recomputes the whole layout, not just the part its own combo box drives.
        /// </summary>
        private void LoopSpacingComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAppearance();
        }

        private void SourceShapeComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAppearance();
        }

        private void SweepParameterComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            UpdateAppearance();
        }
    }
}
