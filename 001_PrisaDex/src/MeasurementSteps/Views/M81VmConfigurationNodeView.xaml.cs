/*
 * Code-behind for the VM configuration control: it loads the XAML layout and then binds the whole
 * control to the view model passed in.
 */
using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81VmConfigurationNodeView.xaml
    /// </summary>
    public partial class M81VmConfigurationNodeView : UserControl
    {
        public M81VmConfigurationNodeView(M81VmConfigurationNodeViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
