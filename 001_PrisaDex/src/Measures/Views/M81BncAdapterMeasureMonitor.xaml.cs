/*
 * Monitor control for the BNC adapter measure; the view model passed in becomes its DataContext
 * for bindings.
 */
using System.Windows.Controls;

using PrisaDex.Measures.ViewModels;

namespace PrisaDex.Measures.Views
{
    public partial class M81BncAdapterMeasureMonitor : UserControl
    {
        public M81BncAdapterMeasureMonitor(M81MeasureMonitorPaneViewModelBase vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
