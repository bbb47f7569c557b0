/*
 * Code-behind for the M81 BCS configuration node view: it loads the XAML content and sets the
 * injected view model as DataContext for bindings.
 */
using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81BcsConfigurationNodeView.xaml
    /// </summary>
    public partial class M81BcsConfigurationNodeView : UserControl
    {
        public M81BcsConfigurationNodeView(M81BcsConfigurationNodeViewModel viewModel)
        {
            InitializeComponent();

            DataContext = viewModel;
        }
    }
}
