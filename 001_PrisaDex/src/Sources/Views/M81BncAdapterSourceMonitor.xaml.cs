/*
 * Code-behind that shows the BNC adapter source monitor bound to the given view model.
 */
using PrisaDex.Sources.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Sources.Views
{
    public partial class M81BncAdapterSourceMonitor : UserControl
    {
        public M81BncAdapterSourceMonitor(M81SourceMonitorPaneViewModelBase vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
