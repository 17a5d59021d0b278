// Stand-in for the phone controls the XAML names: from Microsoft.Phone (LongListSelector, Pivot, PivotItem)
// and from the Windows Phone Toolkit (ContextMenu, MenuItem, ContextMenuService, ToggleSwitch,
// ToggleSwitchButton, ListPicker, TimePicker, CustomMessageBox's result and event types). A context menu
// opens over the page (the device lists it; `hold` opens the one of the held element, with its DataContext);
// a tapped menu item raises Click and closes the menu.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;

namespace Microsoft.Phone.Controls
{
    public class ContextMenu : ItemsControl
    {
        bool _isOpen;

        /// <summary>The element the menu belongs to (ContextMenuService.ContextMenu): its DataContext is the menu's.</summary>
        internal FrameworkElement Owner { get; set; }

        internal override DependencyObject InheritanceParent => Owner ?? base.InheritanceParent;

        public bool IsZoomEnabled { get; set; } = true;
        public bool IsFadeEnabled { get; set; } = true;
        public double VerticalOffset { get; set; }

        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen == value)
                    return;
                _isOpen = value;
                WindowsPhone.PhoneState.SetOpen(this, value);
                RefreshBindings();
                SetLoaded(value);
                (value ? Opened : Closed)?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        public event RoutedEventHandler Opened;
        public event RoutedEventHandler Closed;
    }

    [ContentProperty("Items")]
    public class MenuItem : ItemsControl
    {
        public object Header { get; set; }
        public System.Windows.Input.ICommand Command { get; set; }
        public object CommandParameter { get; set; }

        public event RoutedEventHandler Click;

        /// <summary>A tap at the device: Click, then the menu closes.</summary>
        internal void PerformClick()
        {
            if (!IsEnabled)
                return;
            var menu = Parent as ContextMenu;
            if (menu != null)
                menu.IsOpen = false;
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            if (Command != null && Command.CanExecute(CommandParameter))
                Command.Execute(CommandParameter);
        }
    }

    public static class ContextMenuService
    {
        public static readonly DependencyProperty ContextMenuProperty =
            DependencyProperty.RegisterAttached("ContextMenu", typeof(ContextMenu), typeof(ContextMenuService), null);

        public static ContextMenu GetContextMenu(DependencyObject element) => (ContextMenu)element.GetValue(ContextMenuProperty);

        public static void SetContextMenu(DependencyObject element, ContextMenu value)
        {
            element.SetValue(ContextMenuProperty, value);
            if (value != null)
                value.Owner = element as FrameworkElement;
        }
    }

    public class ToggleSwitch : ContentControl
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleSwitch), new PropertyMetadata(false));

        public object Header { get; set; }
        public DataTemplate HeaderTemplate { get; set; }
        public System.Windows.Media.Brush SwitchForeground { get; set; }

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public event EventHandler<RoutedEventArgs> Checked;
        public event EventHandler<RoutedEventArgs> Unchecked;
        public event EventHandler<RoutedEventArgs> Indeterminate;
        public event EventHandler<RoutedEventArgs> Click;

        /// <summary>A tap at the device: the switch flips.</summary>
        internal void Toggle()
        {
            if (!IsEnabled)
                return;
            IsChecked = IsChecked != true;
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }

        internal override void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            base.OnValueChanged(dp, oldValue, newValue);
            if (dp == IsCheckedProperty)
            {
                var value = (bool?)newValue;
                (value == true ? Checked : value == false ? Unchecked : Indeterminate)?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            }
        }
    }

    public enum ListPickerMode { Normal, Expanded, Full }

    public class ListPicker : Selector
    {
        public object Header { get; set; }
        public object FullModeHeader { get; set; }
        public DataTemplate FullModeItemTemplate { get; set; }
        public ListPickerMode ListPickerMode { get; set; }
        public int ItemCountThreshold { get; set; } = 5;
    }

    public class DateTimeValueChangedEventArgs : EventArgs
    {
        public DateTimeValueChangedEventArgs(DateTime? oldDateTime, DateTime? newDateTime)
        {
            OldDateTime = oldDateTime;
            NewDateTime = newDateTime;
        }

        public DateTime? OldDateTime { get; }
        public DateTime? NewDateTime { get; }
    }

    public class TimePicker : Control
    {
        DateTime? _value = DateTime.Now;

        public object Header { get; set; }
        public string ValueStringFormat { get; set; }
        /// <summary>
        /// ValueStringFormat is ignored here: this stub always gives Value as a short time string,
        /// or an empty string for null, while the toolkit's TimePicker formats Value with
        /// ValueStringFormat.
        /// </summary>
        public string ValueString => _value?.ToShortTimeString() ?? "";

        public DateTime? Value
        {
            get { return _value; }
            set
            {
                var old = _value;
                _value = value;
                if (old != value)
                    ValueChanged?.Invoke(this, new DateTimeValueChangedEventArgs(old, value));
            }
        }

        public event EventHandler<DateTimeValueChangedEventArgs> ValueChanged;
    }

    public enum LongListSelectorLayoutMode { List, Grid }

    public enum LongListSelectorItemKind { Item, GroupHeader, GroupFooter, ListHeader, ListFooter }

    public class ItemRealizationEventArgs : EventArgs
    {
        internal ItemRealizationEventArgs(ContentPresenter container, LongListSelectorItemKind kind)
        {
            Container = container;
            ItemKind = kind;
        }

        public ContentPresenter Container { get; }
        public LongListSelectorItemKind ItemKind { get; }
    }

    /// <summary>A list: every item is realized (ItemRealized) when the list is set or changes.</summary>
    public class LongListSelector : Selector
    {
        public new IList ItemsSource
        {
            get { return (IList)base.ItemsSource; }
            set { base.ItemsSource = value; }
        }

        public LongListSelectorLayoutMode LayoutMode { get; set; }
        public Size GridCellSize { get; set; }
        public bool IsGroupingEnabled { get; set; }
        public bool HideEmptyGroups { get; set; }
        public DataTemplate GroupHeaderTemplate { get; set; }
        public object ListHeader { get; set; }
        public object ListFooter { get; set; }
        public Style JumpListStyle { get; set; }

        public event EventHandler<ItemRealizationEventArgs> ItemRealized;
        /// <summary>
        /// This stub never raises ItemUnrealized, unlike the phone's LongListSelector, which raises
        /// it when an item's container leaves the realized range.
        /// </summary>
        public event EventHandler<ItemRealizationEventArgs> ItemUnrealized;

        /// <summary>
        /// Does nothing in this stub, unlike the phone's LongListSelector, which scrolls the list
        /// until the item is in view.
        /// </summary>
        public void ScrollTo(object item) { }

        /// <summary>
        /// Only item containers raise ItemRealized in this stub, always with the kind Item, while
        /// the phone's LongListSelector also realizes group headers, footers and the list header
        /// and footer.
        /// </summary>
        internal override void OnContainerRealized(FrameworkElement container, object item)
        {
            if (container is ContentPresenter presenter)
                ItemRealized?.Invoke(this, new ItemRealizationEventArgs(presenter, LongListSelectorItemKind.Item));
        }
    }

    public class Pivot : Selector
    {
        public object Title { get; set; }
        public DataTemplate HeaderTemplate { get; set; }
        public DataTemplate TitleTemplate { get; set; }

        /// <summary>
        /// This stub never raises LoadingPivotItem or LoadedPivotItem, unlike the phone's Pivot,
        /// which raises them as each pivot item is loaded.
        /// </summary>
        public event EventHandler<PivotItemEventArgs> LoadingPivotItem;
        public event EventHandler<PivotItemEventArgs> LoadedPivotItem;
    }

    public class PivotItemEventArgs : EventArgs
    {
        public PivotItem Item { get; internal set; }
    }

    public class PivotItem : ContentControl
    {
        public object Header { get; set; }
    }

    public enum CustomMessageBoxResult { LeftButton, RightButton, None }

    public class DismissingEventArgs : CancelEventArgs
    {
        public DismissingEventArgs(CustomMessageBoxResult result) { Result = result; }

        public CustomMessageBoxResult Result { get; }
    }

    public class DismissedEventArgs : EventArgs
    {
        public DismissedEventArgs(CustomMessageBoxResult result) { Result = result; }

        public CustomMessageBoxResult Result { get; }
    }
}

namespace Microsoft.Phone.Controls.Primitives
{
    public class ToggleSwitchButton : ToggleButton
    {
        public System.Windows.Media.Brush SwitchForeground { get; set; }
    }
}

namespace Microsoft.Phone.Controls
{
    /// <summary>Stand-in for the toolkit's gesture listener: holds the Flick handlers the XAML wires (the device makes no flicks).</summary>
    public class GestureListener : DependencyObject
    {
        public event EventHandler<FlickGestureEventArgs> Flick;
    }

    public static class GestureService
    {
        public static readonly DependencyProperty GestureListenerProperty =
            DependencyProperty.RegisterAttached("GestureListener", typeof(GestureListener), typeof(GestureService), null);

        public static GestureListener GetGestureListener(DependencyObject obj)
        {
            var listener = (GestureListener)obj.GetValue(GestureListenerProperty);
            if (listener == null)
                obj.SetValue(GestureListenerProperty, listener = new GestureListener());
            return listener;
        }

        public static void SetGestureListener(DependencyObject obj, GestureListener value) => obj.SetValue(GestureListenerProperty, value);
    }

    public class FlickGestureEventArgs : EventArgs
    {
        public System.Windows.Controls.Orientation Direction { get; internal set; }
        public double HorizontalVelocity { get; internal set; }
        public double VerticalVelocity { get; internal set; }
        public double Angle { get; internal set; }
        public bool Handled { get; set; }
    }
}
