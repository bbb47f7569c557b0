/*
 * Code-behind for the CM configuration control: it loads the XAML layout and then binds the whole
 * control to the view model passed in.
 */
using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81CmConfigurationNodeView.xaml
    /// </summary>
    public partial class M81CmConfigurationNodeView : UserControl
    {
        public M81CmConfigurationNodeView(M81CmConfigurationNodeViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }
    }
}
