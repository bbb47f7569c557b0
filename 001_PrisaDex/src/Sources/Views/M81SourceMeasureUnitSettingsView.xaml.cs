/*
 * Code-behind for a tabbed source/measure settings view. It shows the measure tab only when the
 * view model asks for it and reopens on the tab last chosen in any instance. Loaded sets a flag
 * and restores the saved tab index. The selection handler drops the first change after that and
 * stores the index for every later change.
 */
using PrisaDex.Sources.ViewModels;
using System.Windows;
using System.Windows.Controls;
using Telerik.Windows.Controls;

namespace PrisaDex.Sources.Views
{
    public partial class M81SourceMeasureUnitSettingsView : UserControl
    {
        /// <summary>
        /// Static, so the saved tab is shared by every instance of this view for the life of the
        /// process; it stays null until a selection is recorded.
        /// </summary>
        private static int? lastSelectedTabIndex;
        /// <summary>
        /// Set by Loaded so that the next selection change, which restoring or initially selecting
        /// a tab can cause, is not saved.
        /// </summary>
        private bool viewLoaded;

        public M81SourceMeasureUnitSettingsView(M81SourceMeasureUnitSettingsViewModel viewModel)
        {
            Loaded += M81SourceMeasureUnitSettingsView_Loaded;
            InitializeComponent();
            DataContext = viewModel;
        }

        public M81SourceMeasureUnitSettingsView()
        {
            Loaded += M81SourceMeasureUnitSettingsView_Loaded;
            InitializeComponent();
        }

        public static readonly DependencyProperty TabContentEnabledProperty
            = DependencyProperty.Register("TabContentEnabled", typeof(bool),
            typeof(M81SourceMeasureUnitSettingsView),
            new FrameworkPropertyMetadata(true, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public bool TabContentEnabled
        {
            get { return (bool)GetValue(TabContentEnabledProperty); }
            set { SetValue(TabContentEnabledProperty, value); }
        }

        public static readonly DependencyProperty FinishOperationsVisibleProperty
            = DependencyProperty.Register("FinishOperationsVisible", typeof(bool),
                                          typeof(M81SourceMeasureUnitSettingsView),
                                          new FrameworkPropertyMetadata(true,
                                                                        FrameworkPropertyMetadataOptions
                                                                            .BindsTwoWayByDefault));

        public bool FinishOperationsVisible
        {
            get { return (bool)GetValue(FinishOperationsVisibleProperty); }
            set { SetValue(FinishOperationsVisibleProperty, value); }
        }

        /// <summary>
        /// Does nothing when no view model is set, as with the parameterless constructor. Otherwise
        /// DataContext must be an M81SourceMeasureUnitSettingsViewModel, or the cast throws.
        /// </summary>
        private void M81SourceMeasureUnitSettingsView_Loaded(object sender, RoutedEventArgs e)
        {
            if (DataContext == null)
            {
                return;
            }
            viewLoaded = true;
            MeasureTab.Visibility = ((M81SourceMeasureUnitSettingsViewModel)DataContext).ShowMeasureSettings
                                        ? Visibility.Visible
                                        : Visibility.Collapsed;
            if (lastSelectedTabIndex.HasValue)
            {
                // Example: if tab 1 was last chosen, a new view opens on tab 1.
                SourceMeasureRadTabControl.SelectedIndex = lastSelectedTabIndex.Value;
            }
        }

        private void RadTabControlBase_OnSelectionChanged(object sender, RadSelectionChangedEventArgs e)
        {
            // Uses the flag once: the first change after Loaded is dropped, and every later change
            // is recorded.
            if (viewLoaded)
            {
                viewLoaded = false;
                return;
            }
            lastSelectedTabIndex = SourceMeasureRadTabControl.SelectedIndex;
        }
    }
}
