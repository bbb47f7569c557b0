/*
 * Code-behind that only loads the XAML layout; no data context is set here, so bindings use
 * whatever the control inherits.
 */
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81SweepModeSweepSettingsView.xaml
    /// </summary>
    public partial class M81SweepModeSweepSettingsView : UserControl
    {
        public M81SweepModeSweepSettingsView()
        {
            InitializeComponent();
        }
    }
}
