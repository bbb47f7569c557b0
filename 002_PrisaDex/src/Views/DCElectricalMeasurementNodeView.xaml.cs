/*
 * Code-behind for the DC measurement node editor: builds the XAML content and binds it to the
 * injected view model.
 */
using PrisaDex.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.Views
{
    public partial class DCElectricalMeasurementNodeView : UserControl
    {
        public DCElectricalMeasurementNodeView(DCElectricalMeasurementNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
