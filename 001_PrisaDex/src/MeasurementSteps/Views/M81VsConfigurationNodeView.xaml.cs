using System.Windows.Controls;

using PrisaDex.MeasurementSteps.ViewModels;

namespace PrisaDex.MeasurementSteps.Views
{
    public partial class M81VsConfigurationNodeView : UserControl
    {
        #region Constructor(s)

        /// <summary>
        /// Initializes a new instance of the <see cref="M81VsConfigurationNodeView"/> class.
        /// </summary>
        /// <param name="vm">ViewModel for this view.</param>
        public M81VsConfigurationNodeView(M81VsConfigurationNodeViewModel vm)
        {
            InitializeComponent();
            // The view model is set only after InitializeComponent, so bindings declared in the
            // markup resolve against it once the tree exists.
            DataContext = vm;
        }
        #endregion Constructor(s)
    }
}
