/*
 * Code-behind for the M81 AC resistance node view: it loads the XAML content and sets the injected
 * view model as DataContext for bindings.
 */
using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81AcResistanceNodeView.xaml
    /// </summary>
    public partial class M81AcResistanceNodeView : UserControl
    {
        public M81AcResistanceNodeView(M81AcResistanceNodeViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
        }
    }
}
