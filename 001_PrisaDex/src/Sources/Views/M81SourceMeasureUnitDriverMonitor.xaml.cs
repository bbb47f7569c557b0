/*
 * Code-behind that shows the source measure unit monitor bound to the given view model.
 */
using PrisaDex.Sources.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Sources.Views
{
    public partial class M81SourceMeasureUnitDriverMonitor : UserControl
    {
        public M81SourceMeasureUnitDriverMonitor(M81SourceMeasureUnitDriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
