/*
 * Settings control for the current measure module, bound to its view model through DataContext.
 * The parameterless constructor only loads the XAML, so bindings have no source until a
 * DataContext is assigned.
 */
using System.Windows;
using System.Windows.Controls;

using PrisaDex.Measures.ViewModels;

namespace PrisaDex.Measures.Views
{
    public partial class M81CurrentMeasureSettingsView : UserControl
    {
        public M81CurrentMeasureSettingsView(M81CurrentMeasureSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        // Design mode constructor
        public M81CurrentMeasureSettingsView()
        {
            InitializeComponent();
        }

        private void M81MeasureSettingsControl_Loaded(object sender, RoutedEventArgs e)
        {

        }
    }
}
