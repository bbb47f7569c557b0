using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    public partial class Ls155ConfigurationNodeView : UserControl
    {
        /// <summary>
        /// Initializes a new instance of the class.
        /// </summary>        
        public Ls155ConfigurationNodeView(Ls155ConfigurationNodeViewModel vm)
        {
            // This is required to initialize the View properly
            InitializeComponent();

            // The DataContext is set to the View Model to allow for bindings.
            DataContext = vm;
        }
    }
}
