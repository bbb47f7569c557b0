// Stand-in for the Telerik WPF controls (Telerik.Windows.Controls) that the M81 source views use: a tab control whose
// selection change carries Telerik's event arguments. WPF: built here, run only on Windows.
namespace Telerik.Windows.Controls
{
    using System.Collections;
    using System.Windows;
    using System.Windows.Controls;

    public class RadSelectionChangedEventArgs : RoutedEventArgs
    {
        public RadSelectionChangedEventArgs(RoutedEvent routedEvent, IList removedItems, IList addedItems)
            : base(routedEvent)
        {
            this.RemovedItems = removedItems;
            this.AddedItems = addedItems;
        }

        public IList RemovedItems { get; }

        public IList AddedItems { get; }
    }

    public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

    public class RadTabItem : TabItem
    {
    }

    /// <summary>A tab control that raises its selection change with Telerik's event arguments.</summary>
    public class RadTabControl : TabControl
    {
        public new event RadSelectionChangedEventHandler SelectionChanged;

        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            this.SelectionChanged?.Invoke(this, new RadSelectionChangedEventArgs(e.RoutedEvent, e.RemovedItems, e.AddedItems));
        }
    }
}
