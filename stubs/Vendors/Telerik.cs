// Stand-in for the Telerik WPF controls the views use (Telerik.Windows.Controls): plain WPF controls under the
// Telerik names and XAML namespace, with the events and event arguments the views' code-behind handles.
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.telerik.com/2008/xaml/presentation", "Telerik.Windows.Controls")]

namespace Telerik.Windows.Controls
{
    using System;
    using System.Collections;
    using System.Windows;
    using System.Windows.Controls;

    public class RadComboBox : ComboBox
    {
    }

    public class RadTabItem : TabItem
    {
    }

    public delegate void RadSelectionChangedEventHandler(object sender, RadSelectionChangedEventArgs e);

    public class RadSelectionChangedEventArgs : SelectionChangedEventArgs
    {
        public RadSelectionChangedEventArgs(RoutedEvent routedEvent, IList removedItems, IList addedItems)
            : base(routedEvent, removedItems, addedItems)
        {
        }
    }

    public class RadTabControlBase : TabControl
    {
        public RadTabControlBase()
        {
            base.SelectionChanged += (sender, e) => this.SelectionChanged?.Invoke(this, new RadSelectionChangedEventArgs(e.RoutedEvent, e.RemovedItems, e.AddedItems));
        }

        public new event RadSelectionChangedEventHandler SelectionChanged;
    }

    public class RadTabControl : RadTabControlBase
    {
    }

    /// <summary>
    /// This picker is a bare Control with no template, so it draws nothing and raises ValueEditing
    /// only when a subclass calls OnValueEditing. Telerik's picker raises the event as the user
    /// edits a section.
    /// </summary>
    public class RadTimeSpanPicker : Control
    {
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(nameof(Value), typeof(TimeSpan?), typeof(RadTimeSpanPicker), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        public event EventHandler<TimeSpanPicker.ValueEditingEventArgs> ValueEditing;

        public TimeSpan? Value
        {
            get => (TimeSpan?)this.GetValue(ValueProperty);
            set => this.SetValue(ValueProperty, value);
        }

        protected void OnValueEditing(TimeSpanPicker.ValueEditingEventArgs e) => this.ValueEditing?.Invoke(this, e);
    }
}

namespace Telerik.Windows.Controls.TimeSpanPicker
{
    using System;

    public enum SpinAction
    {
        None,
        Increment,
        Decrement,
        IncrementSwapped,
        DecrementSwapped,
    }

    public enum EditSectionType
    {
        Days,
        Hours,
        Minutes,
        Seconds,
        Milliseconds,
    }

    public class ValueEditingEventArgs : EventArgs
    {
        public TimeSpan? NewValue { get; set; }

        public TimeSpan? CurrentValue { get; set; }

        public SpinAction SpinAction { get; set; }

        public EditSectionType SectionType { get; set; }
    }
}
