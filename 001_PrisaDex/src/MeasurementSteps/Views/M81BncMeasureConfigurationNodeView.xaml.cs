/*
 * Code-behind for the M81 BNC measure configuration view: it loads the XAML content and sets the
 * injected view model as DataContext for bindings.
 */
using System.Windows.Controls;
using PrisaDex.MeasurementSteps.ViewModels;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81BncMeasureConfigurationNodeView.xaml
    /// </summary>
    public partial class M81BncMeasureConfigurationNodeView : UserControl
    {
        public M81BncMeasureConfigurationNodeView(M81BncMeasureConfigurationNodeViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
