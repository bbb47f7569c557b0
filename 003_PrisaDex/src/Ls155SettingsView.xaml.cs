/*
 * WPF user control exposing a bindable FinishOperationsVisible flag, optionally taking its
 * DataContext from a supplied view model.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex
{
    /// <summary>
    /// Interaction logic for Ls155SettingsView.xaml
    /// </summary>
    public partial class Ls155SettingsView : UserControl
    {
        /// <summary>
        /// Defaults to true and binds two-way unless a binding says otherwise.
        /// </summary>
        public static readonly DependencyProperty FinishOperationsVisibleProperty =
            DependencyProperty.Register(nameof(FinishOperationsVisible), typeof(bool), typeof(Ls155SettingsView),
                new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// DataContext is set after InitializeComponent, so XAML bindings resolve against the view
        /// model.
        /// </summary>
        public Ls155SettingsView(Ls155SettingsViewModel viewModel)
        {
            this.InitializeComponent();
            this.DataContext = viewModel;
        }

        /// <summary>
        /// Leaves DataContext to be inherited from the parent element.
        /// </summary>
        public Ls155SettingsView()
        {
            this.InitializeComponent();
        }

        public bool FinishOperationsVisible
        {
            get => (bool)this.GetValue(FinishOperationsVisibleProperty);
            set => this.SetValue(FinishOperationsVisibleProperty, value);
        }
    }
}
