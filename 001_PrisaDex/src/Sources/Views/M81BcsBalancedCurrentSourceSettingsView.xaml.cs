/*
 * Code-behind for the balanced current source settings view. It is bound either to the given view
 * model or to whatever DataContext it inherits.
 */
using PrisaDex.Sources.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.Sources.Views
{
    public partial class M81BcsBalancedCurrentSourceSettingsView : UserControl
    {
        public M81BcsBalancedCurrentSourceSettingsView(M81BcsBalancedCurrentSourceSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// Leaves DataContext unset, so the view uses the data context of its parent.
        /// </summary>
        public M81BcsBalancedCurrentSourceSettingsView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Defaults to true and binds two-way unless a binding says otherwise.
        /// </summary>
        public static readonly DependencyProperty FinishOperationsVisibleProperty
            = DependencyProperty.Register("FinishOperationsVisible", typeof(bool),
            typeof(M81BcsBalancedCurrentSourceSettingsView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool FinishOperationsVisible
        {
            get { return (bool)GetValue(FinishOperationsVisibleProperty); }
            set { SetValue(FinishOperationsVisibleProperty, value); }
        }
    }
}
