/*
 * Monitor control for an M81 measure pane view model. The view model constructor sets DataContext,
 * while the parameterless one only loads the XAML.
 */
using System.Windows.Controls;
using PrisaDex.Measures.ViewModels;

namespace PrisaDex.Measures.Views
{
    public partial class M81MeasureMonitor : UserControl
    {
        public M81MeasureMonitor(M81MeasureMonitorPaneViewModelBase viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        public M81MeasureMonitor()
        {
            InitializeComponent();
        }
    }
}
