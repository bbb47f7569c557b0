namespace PrisaDex
{
    using System.Windows.Controls;

    /// <summary>
    /// Interaction logic for Ls155DriverMonitor.xaml.
    /// </summary>
    public partial class Ls155DriverMonitor : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Ls155DriverMonitor"/> class.
        /// </summary>
        /// <param name="viewModel">An instance of the Ls155DriverMonitorViewModel class.</param>
        public Ls155DriverMonitor(Ls155DriverMonitorViewModel viewModel)
        {
            // The XAML tree must exist before the data context is set, so bindings resolve against
            // the view model.
            this.InitializeComponent();

            // The view model is supplied by the caller, so the view holds no driver state of its
            // own.
            this.DataContext = viewModel;
        }
    }
}
