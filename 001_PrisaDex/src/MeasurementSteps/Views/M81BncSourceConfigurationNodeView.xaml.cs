/*
 * Code-behind for the M81 BNC source configuration view: it loads the XAML content and sets the
 * injected view model as DataContext for bindings.
 */
using System.Windows.Controls;
using PrisaDex.MeasurementSteps.ViewModels;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81BncSourceConfigurationNodeView.xaml
    /// </summary>
    public partial class M81BncSourceConfigurationNodeView : UserControl
    {
        public M81BncSourceConfigurationNodeView(M81BncSourceConfigurationNodeViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
