/*
 * Code-behind that only loads the XAML content; with no DataContext set here, the control inherits
 * one from its parent.
 */
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81MeasureModuleSettingsView.xaml
    /// </summary>
    public partial class M81MeasureModuleSettingsView : UserControl
    {
        public M81MeasureModuleSettingsView()
        {
            InitializeComponent();
        }
    }
}
