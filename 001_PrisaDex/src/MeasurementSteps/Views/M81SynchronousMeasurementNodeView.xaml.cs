/*
 * Binds the synchronous measurement view to its view model, refills an emptied parameter combo box
 * selection and sizes the parameter grid from its group's height.
 */
using System.Windows;
using System.Windows.Controls;
using PrisaDex.MeasurementSteps.ViewModels;
using Telerik.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81SynchronousMeasurementNodeView.xaml
    /// </summary>
    public partial class M81SynchronousMeasurementNodeView
    {
        public M81SynchronousMeasurementNodeView(M81SynchronousMeasurementNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        private void ParameterSelectionComboBox_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var comboBox = (RadComboBox)sender;
            // An index of -1 means no item is selected; falling back to the first item keeps a
            // parameter chosen.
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
            // Heights under 100 are ignored, so the grid keeps its last height and is never set
            // below 15; for example, a group 300 high gives the grid 215.
            if (e.NewSize.Height < 100) return;

            MeasurementParametersDataGrid.Height = e.NewSize.Height - 85;
        }
    }
}
