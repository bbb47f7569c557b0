/*
 * Binds the stream measurement view to its view model and keeps some of its layout in step with
 * it. The constructor sets the data context and listens for property changes. Each later change of
 * Model then pushes the module view models at keys 1 to 3 into the three source and three measure
 * panels. The other handlers work only on their controls: they refill an emptied combo box
 * selection, size the parameter grid from its group's height, and make time picker spins step by
 * one unit.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using PrisaDex.MeasurementSteps.ViewModels;
using PrisaDex.MLInfrastructure;
using Telerik.Windows.Controls;
using Telerik.Windows.Controls.TimeSpanPicker;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81StreamMeasurementNodeView.xaml
    /// </summary>
    public partial class M81StreamMeasurementNodeView
    {
        public M81StreamMeasurementNodeView(M81StreamMeasurementNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
            Utilities.AddWeakPropertyChangedHandler(viewModel, ViewModel_PropertyChanged);
        }

        private void ParameterSelectionComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = (RadComboBox)sender;
            // An index of -1 means no item is selected; the first item is then selected so that a
            // parameter stays chosen.
            if (comboBox.SelectedIndex == -1)
            {
                comboBox.SelectedIndex = 0;
            }
        }

        private void DataGridGroup_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (!e.HeightChanged)
            {
                return;
            }

            // Leaves 85 units of the group's height for the content around the grid; a group
            // shorter than 85 gives the grid a height of zero.
            MeasurementParametersDataGrid.Height = Math.Max(0, e.NewSize.Height - 85);
        }

        private void RadTimeSpanPicker_OnValueEditing(object sender, ValueEditingEventArgs e)
        {
            TimeSpan? newValue = e.NewValue;
            // Typed edits, which have no spin action, and cleared values keep the value the picker
            // proposes.
            if (!newValue.HasValue || e.SpinAction == SpinAction.None) return;
            // Both increment kinds step forward by one unit, and every other spin action steps
            // back by one.
            int actionValue = e.SpinAction == SpinAction.Increment || e.SpinAction == SpinAction.IncrementSwapped ? 1 : -1;

            TimeSpan? currentValue = e.CurrentValue;
            // A missing current value counts as zero, so a first spin up on the Minutes section
            // gives 00:01:00.
            var currentTimeSpan = currentValue.HasValue ? currentValue.GetValueOrDefault() : TimeSpan.Zero;
            TimeSpan updatedTime;
            switch (e.SectionType)
            {
                case EditSectionType.Hours:
                    updatedTime = currentTimeSpan.Add(TimeSpan.FromHours(actionValue));
                    break;
                case EditSectionType.Minutes:
                    updatedTime = currentTimeSpan.Add(TimeSpan.FromMinutes(actionValue));
                    break;
                case EditSectionType.Seconds:
                    updatedTime = currentTimeSpan.Add(TimeSpan.FromSeconds(actionValue));
                    break;
                case EditSectionType.Milliseconds:
                    updatedTime = currentTimeSpan.Add(TimeSpan.FromMilliseconds(actionValue));
                    break;
                // Other sections keep the value the picker proposes.
                default:
                    return;
            }

            // A step below zero is dropped and the picker keeps its proposed value; for example,
            // 00:00:00.500 spun down on Seconds would give -00:00:00.500.
            if (updatedTime < TimeSpan.Zero)
            {
                return;
            }
            e.NewValue = updatedTime;
        }

        private void ViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            if (e.PropertyName != nameof(M81StreamMeasurementNodeViewModel.Model))
            {
                return;
            }

            var viewModel = (M81StreamMeasurementNodeViewModel)sender;
            // Both module collections are read at keys 1, 2 and 3, so each must hold entries for
            // those keys whenever Model changes.
            SourceModule1.DataContext = viewModel.SourceModuleViewModels[1];
            SourceModule2.DataContext = viewModel.SourceModuleViewModels[2];
            SourceModule3.DataContext = viewModel.SourceModuleViewModels[3];
            MeasureModule1.DataContext = viewModel.MeasureModuleViewModels[1];
            MeasureModule2.DataContext = viewModel.MeasureModuleViewModels[2];
            MeasureModule3.DataContext = viewModel.MeasureModuleViewModels[3];
        }
    }
}
