/*
 * Code-behind that shows the voltage source monitor, bound either to the given view model or to an
 * inherited data context.
 */
using PrisaDex.Sources.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Sources.Views
{
    public partial class M81VoltageSourceDriverMonitor : UserControl
    {
        public M81VoltageSourceDriverMonitor(M81VoltageSourceDriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// Leaves DataContext unset, so the monitor uses the data context of its parent.
        /// </summary>
        public M81VoltageSourceDriverMonitor()
        {
            InitializeComponent();
        }
    }
}
