/*
 * Settings control for the BNC adapter measure, bound to the BNC settings view model. The
 * parameterless constructor leaves DataContext unset.
 */
using System.Windows.Controls;
using PrisaDex.Measures.ViewModels;

namespace PrisaDex.Measures.Views
{
    public partial class M81BncAdapterMeasureSettingsView : UserControl
    {
        public M81BncAdapterMeasureSettingsView(M81BncMeasureSettingsViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        // Design mode constructor
        public M81BncAdapterMeasureSettingsView()
        {
            InitializeComponent();
        }
    }
}
