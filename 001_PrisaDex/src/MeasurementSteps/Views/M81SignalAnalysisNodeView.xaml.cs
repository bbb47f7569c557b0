/*
 * Code-behind for the signal analysis control: it loads the XAML layout and then binds the whole
 * control to the view model passed in.
 */
using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81SignalAnalysisNodeView.xaml
    /// </summary>
    public partial class M81SignalAnalysisNodeView : UserControl
    {
        public M81SignalAnalysisNodeView(M81SignalAnalysisNodeViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
