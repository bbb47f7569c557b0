/*
 * Code-behind for the resistance measurement node editor: builds the XAML and binds the injected
 * view model.
 */
using PrisaDex.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Views
{
    public partial class ResistanceMeasurementNodeView : UserControl
    {
        public ResistanceMeasurementNodeView(ResistanceMeasurementNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
