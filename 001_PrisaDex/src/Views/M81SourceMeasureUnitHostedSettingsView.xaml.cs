using PrisaDex.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.Views
{
    public partial class M81SourceMeasureUnitHostedSettingsView : UserControl
    {
        /// <summary>
        /// Shown by region navigation. The view model becomes the DataContext and gets the hosted
        /// settings in OnNavigatedTo.
        /// </summary>
        public M81SourceMeasureUnitHostedSettingsView(M81SourceMeasureUnitHostedSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }
    }
}
