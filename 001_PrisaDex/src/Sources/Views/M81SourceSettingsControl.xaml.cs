/*
 * Code-behind for a reusable source settings control whose text runs show the source's units and
 * description, which default to volts.
 */
using System.Windows;
using System.Windows.Controls;

namespace PrisaDex.Sources.Views
{
    public partial class M81SourceSettingsControl : UserControl
    {
        public M81SourceSettingsControl()
        {
            InitializeComponent();
            SourceUnits = "V";
            SourceDescription = "voltage";
            // The runs take this control as their data context, so their bindings read SourceUnits
            // and SourceDescription from here rather than from an inherited view model.
            Run1.DataContext = this;
            Run2.DataContext = this;
            Run3.DataContext = this;
        }

        /// <summary>
        /// These are plain properties with no change notification, so a change made after the runs
        /// have bound won't update the text by itself.
        /// </summary>
        public string SourceUnits { get; set; }

        public string SourceDescription { get; set; }

        /// <summary>
        /// Defaults to true and binds two-way unless a binding says otherwise.
        /// </summary>
        public static readonly DependencyProperty FinishOperationsVisibleProperty
            = DependencyProperty.Register("FinishOperationsVisible", typeof(bool),
            typeof(M81SourceSettingsControl),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool FinishOperationsVisible
        {
            get { return (bool)GetValue(FinishOperationsVisibleProperty); }
            set { SetValue(FinishOperationsVisibleProperty, value); }
        }
    }
}
