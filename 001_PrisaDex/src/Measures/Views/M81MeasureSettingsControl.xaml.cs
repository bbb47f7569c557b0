/*
 * Settings control whose MeasureUnits text starts as "V"; later changes raise no notification.
 */
using System.Windows.Controls;

namespace PrisaDex.Measures.Views
{
    public partial class M81MeasureSettingsControl : UserControl
    {
        public M81MeasureSettingsControl()
        {
            InitializeComponent();
            MeasureUnits = "V"; // default
        }

        public string MeasureUnits { get; set; }
    }
}
