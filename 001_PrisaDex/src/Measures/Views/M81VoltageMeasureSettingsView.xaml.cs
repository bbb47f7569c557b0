/*
 * Settings control for the voltage measure module. The view model constructor binds it through
 * DataContext, while the parameterless one leaves bindings without a source.
 */
using System.Windows.Controls;

using PrisaDex.Measures.ViewModels;

namespace PrisaDex.Measures.Views
{
    public partial class M81VoltageMeasureSettingsView : UserControl
    {
        public M81VoltageMeasureSettingsView(M81VoltageMeasureSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        // Design mode constructor
        public M81VoltageMeasureSettingsView()
        {
            InitializeComponent();
        }
    }
}
