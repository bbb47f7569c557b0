/*
 * Code-behind that shows the balanced current source monitor bound to the view model it receives.
 */
using PrisaDex.Sources.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Sources.Views
{
    public partial class M81BcsBalancedCurrentSourceDriverMonitor : UserControl
    {
        public M81BcsBalancedCurrentSourceDriverMonitor(M81BcsBalancedCurrentSourceDriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
