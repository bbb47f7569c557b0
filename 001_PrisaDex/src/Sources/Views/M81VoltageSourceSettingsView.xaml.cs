/*
 * Code-behind for the voltage source settings view. It is bound either to the given view model or
 * to the data context it inherits.
 */
using PrisaDex.Sources.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.Sources.Views
{
    public partial class M81VoltageSourceSettingsView : UserControl
    {
        public M81VoltageSourceSettingsView(M81VoltageSourceSettingsViewModel viewModel)
        {
            InitializeComponent();
            DataContext = viewModel;
        }

        /// <summary>
        /// Leaves DataContext unset, so the view uses the data context of its parent.
        /// </summary>
        public M81VoltageSourceSettingsView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Defaults to true and binds two-way, so a parent binding can both set this value and
        /// receive changes made inside the view.
        /// </summary>
        public static readonly DependencyProperty FinishOperationsVisibleProperty
            = DependencyProperty.Register("FinishOperationsVisible", typeof(bool),
                                          typeof(M81VoltageSourceSettingsView),
                                          new FrameworkPropertyMetadata(true,
                                                                        FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool FinishOperationsVisible
        {
            get { return (bool)GetValue(FinishOperationsVisibleProperty); }
            set { SetValue(FinishOperationsVisibleProperty, value); }
        }
    }
}
