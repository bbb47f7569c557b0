using PrisaDex.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Views
{
    public partial class M81SourceMeasureSystemDriverMonitor : UserControl
    {
        /// <summary>
        /// The view model is supplied by the driver when it adds the monitor pane; it keeps the
        /// pane template's status up to date and is the DataContext of this view.
        /// </summary>
        public M81SourceMeasureSystemDriverMonitor(M81SourceMeasureSystemDriverMonitorViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
