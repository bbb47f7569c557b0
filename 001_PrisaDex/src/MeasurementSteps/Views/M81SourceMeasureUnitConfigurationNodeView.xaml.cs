/*
 * Binds the SMU configuration control to the view model passed in, and turns each mouse wheel
 * event over its scroll viewer into a fixed vertical step.
 */
using System.Windows.Input;
using PrisaDex.MeasurementSteps.ViewModels;
using System.Windows.Controls;

namespace PrisaDex.MeasurementSteps.Views
{
    /// <summary>
    /// Interaction logic for M81SourceMeasureUnitConfigurationNodeView.xaml
    /// </summary>
    public partial class M81SourceMeasureUnitConfigurationNodeView : UserControl
    {
        public M81SourceMeasureUnitConfigurationNodeView(M81SourceMeasureUnitConfigurationNodeViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;
        }

        /// <summary>
        /// Only the sign of Delta is used. A positive value scrolls up by 50 units, and any other
        /// value, zero included, scrolls down by 50. So a single event with a Delta of 240 still
        /// moves just 50 units.
        /// </summary>
        private void ScrollViewer_OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (e.Delta > 0)
            {
                ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset - 50);
            }
            else
            {
                ScrollViewer.ScrollToVerticalOffset(ScrollViewer.VerticalOffset + 50);
            }
        }
    }
}
