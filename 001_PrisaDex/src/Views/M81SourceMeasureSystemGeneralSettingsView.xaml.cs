using PrisaDex.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Views
{
    public partial class M81SourceMeasureSystemGeneralSettingsView : UserControl
    {
        /// <summary>
        /// Shown by region navigation. The view model becomes the DataContext and gets the settings
        /// in OnNavigatedTo.
        /// </summary>
        public M81SourceMeasureSystemGeneralSettingsView(M81SourceMeasureSystemGeneralSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
