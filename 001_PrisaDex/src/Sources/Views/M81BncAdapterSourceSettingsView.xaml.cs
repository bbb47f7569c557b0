/*
 * Code-behind for the BNC adapter source settings view. It takes any
 * M81SourceSettingsViewModelBase as its data context.
 */
using PrisaDex.Sources.ViewModels;
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.Sources.Views
{
    public partial class M81BncAdapterSourceSettingsView : UserControl
    {
        public M81BncAdapterSourceSettingsView(M81SourceSettingsViewModelBase vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        /// Leaves DataContext unset, so the view uses the data context of its parent.
        /// </summary>
        public M81BncAdapterSourceSettingsView()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Defaults to true and binds two-way, so a parent binding can both set this value and
        /// receive changes to it.
        /// </summary>
        public static readonly DependencyProperty FinishOperationsVisibleProperty
            = DependencyProperty.Register("FinishOperationsVisible", typeof(bool),
            typeof(M81BncAdapterSourceSettingsView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool FinishOperationsVisible
        {
            get { return (bool)GetValue(FinishOperationsVisibleProperty); }
            set { SetValue(FinishOperationsVisibleProperty, value); }
        }
    }
}
