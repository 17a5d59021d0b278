// Stand-in for System.Windows.Controls.Primitives of Silverlight for Windows Phone: ButtonBase (Click),
// ToggleButton (IsChecked, Checked/Unchecked), RangeBase (Value, ValueChanged), Selector (SelectedItem,
// SelectionChanged) and Popup (IsOpen; an open popup is shown by the device over the page).
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace System.Windows.Controls.Primitives
{
    public class ButtonBase : ContentControl
    {
        public event RoutedEventHandler Click;

        public Input.ICommand Command { get; set; }
        public object CommandParameter { get; set; }

        /// <summary>A tap of the device: a click when the button is enabled.</summary>
        internal void PerformClick()
        {
            if (!IsEnabled)
                return;
            OnClick();
        }

        protected virtual void OnClick()
        {
            Click?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            if (Command != null && Command.CanExecute(CommandParameter))
                Command.Execute(CommandParameter);
        }
    }

    public class ToggleButton : ButtonBase
    {
        public static readonly DependencyProperty IsCheckedProperty =
            DependencyProperty.Register("IsChecked", typeof(bool?), typeof(ToggleButton), new PropertyMetadata(false));

        public bool? IsChecked
        {
            get { return (bool?)GetValue(IsCheckedProperty); }
            set { SetValue(IsCheckedProperty, value); }
        }

        public bool IsThreeState { get; set; }

        public event RoutedEventHandler Checked;
        public event RoutedEventHandler Unchecked;
        public event RoutedEventHandler Indeterminate;

        protected override void OnClick()
        {
            OnToggle();
            base.OnClick();
        }

        /// <summary>
        /// IsThreeState is ignored here: true goes to false, and both false and null go to true.
        /// Silverlight instead turns true into null when IsThreeState is set, and null into false.
        /// </summary>
        protected virtual void OnToggle() { IsChecked = IsChecked != true; }

        internal override void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            base.OnValueChanged(dp, oldValue, newValue);
            if (dp != IsCheckedProperty)
                return;
            var value = (bool?)newValue;
            (value == true ? Checked : value == false ? Unchecked : Indeterminate)?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        }
    }

    public abstract class RangeBase : Control
    {
        double _value;

        /// <summary>
        /// Only assignments to Value are clamped. Changing Minimum or Maximum later leaves an
        /// out-of-range Value as it is and raises no ValueChanged, unlike Silverlight, which
        /// coerces Value whenever either bound changes.
        /// </summary>
        public double Minimum { get; set; }
        public double Maximum { get; set; } = 1;
        public double SmallChange { get; set; } = 0.1;
        public double LargeChange { get; set; } = 1;

        /// <summary>Kept between Minimum and Maximum.</summary>
        public double Value
        {
            get { return _value; }
            set
            {
                double old = _value;
                _value = Math.Max(Minimum, Math.Min(Maximum, value));
                if (old != _value)
                    ValueChanged?.Invoke(this, new RoutedPropertyChangedEventArgs<double>(old, _value) { OriginalSource = this });
            }
        }

        public event RoutedPropertyChangedEventHandler<double> ValueChanged;
    }

    public abstract class Selector : ItemsControl
    {
        object _selected;

        public object SelectedItem
        {
            get { return _selected; }
            set
            {
                if (Equals(_selected, value))
                    return;
                var old = _selected;
                _selected = value;
                OnSelectionChanged(new SelectionChangedEventArgs(old == null ? new object[0] : new[] { old }, value == null ? new object[0] : new[] { value }));
            }
        }

        public int SelectedIndex
        {
            get { return _selected == null ? -1 : ItemList.IndexOf(_selected); }
            set { SelectedItem = value < 0 ? null : ItemList[value]; }
        }

        public event SelectionChangedEventHandler SelectionChanged;

        protected virtual void OnSelectionChanged(SelectionChangedEventArgs e) => SelectionChanged?.Invoke(this, e);

        internal override void OnItemsChanged()
        {
            base.OnItemsChanged();
            if (_selected != null && !ItemList.Contains(_selected))
                SelectedItem = null;
        }
    }

    [Markup.ContentProperty("Child")]
    public sealed class Popup : FrameworkElement
    {
        UIElement _child;
        bool _isOpen;

        public UIElement Child
        {
            get { return _child; }
            set
            {
                Adopt(_child, false);
                _child = value;
                Adopt(value);
            }
        }

        public double HorizontalOffset { get; set; }
        public double VerticalOffset { get; set; }

        /// <summary>An open popup is shown over the page (the device lists it) until it is closed.</summary>
        public bool IsOpen
        {
            get { return _isOpen; }
            set
            {
                if (_isOpen == value)
                    return;
                _isOpen = value;
                WindowsPhone.PhoneState.SetOpen(this, value);
                SetLoaded(value || (Parent as FrameworkElement)?.IsLoaded == true);
                (value ? Opened : Closed)?.Invoke(this, EventArgs.Empty);
            }
        }

        public event EventHandler Opened;
        public event EventHandler Closed;

        internal override IEnumerable<object> LogicalChildren { get { if (_child != null) yield return _child; } }
    }
}

namespace System.Windows.Controls
{
    public delegate void SelectionChangedEventHandler(object sender, SelectionChangedEventArgs e);

    public class SelectionChangedEventArgs : RoutedEventArgs
    {
        public SelectionChangedEventArgs(IList removedItems, IList addedItems)
        {
            RemovedItems = removedItems;
            AddedItems = addedItems;
        }

        public IList AddedItems { get; }
        public IList RemovedItems { get; }
    }

    public enum SelectionMode { Single, Multiple, Extended }

    public class ListBox : Primitives.Selector
    {
        public SelectionMode SelectionMode { get; set; }
        /// <summary>
        /// This is a plain list that selection never updates, so it stays as filled by callers
        /// while SelectedItem changes. In Silverlight it holds the selected items.
        /// </summary>
        public IList SelectedItems { get; } = new List<object>();

        /// <summary>
        /// The body is empty, so nothing scrolls in this stub, unlike Silverlight, which brings the
        /// item's container into view.
        /// </summary>
        public void ScrollIntoView(object item) { }
    }

    public class ItemCollection : System.Collections.ObjectModel.ObservableCollection<object> { }

    /// <summary>
    /// Shows a list: its Items, or its ItemsSource (followed when it raises CollectionChanged). Each item gets a
    /// container (a ContentPresenter holding the ItemTemplate's tree with the item as DataContext, or the item
    /// itself when it is an element), which the device lists, taps and holds.
    /// </summary>
    [Markup.ContentProperty("Items")]
    public class ItemsControl : Control
    {
        IEnumerable _itemsSource;
        DataTemplate _itemTemplate;
        readonly List<FrameworkElement> _containers = new List<FrameworkElement>();

        public ItemsControl()
        {
            Items = new ItemCollection();
            Items.CollectionChanged += (s, e) => { if (_itemsSource == null) OnItemsChanged(); };
        }

        public ItemCollection Items { get; }

        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                if (_itemsSource is Collections.Specialized.INotifyCollectionChanged oldSource)
                    oldSource.CollectionChanged -= SourceChanged;
                _itemsSource = value;
                if (value is Collections.Specialized.INotifyCollectionChanged newSource)
                    newSource.CollectionChanged += SourceChanged;
                OnItemsChanged();
            }
        }

        public DataTemplate ItemTemplate
        {
            get { return _itemTemplate; }
            set
            {
                _itemTemplate = value;
                OnItemsChanged();
            }
        }

        /// <summary>
        /// DisplayMemberPath is stored only and nothing here reads it, whereas Silverlight shows
        /// that member of each item when no ItemTemplate is set.
        /// </summary>
        public string DisplayMemberPath { get; set; }
        public ItemsPanelTemplate ItemsPanel { get; set; }

        /// <summary>The items shown: ItemsSource if set, else Items.</summary>
        internal List<object> ItemList => (_itemsSource ?? Items).Cast<object>().ToList();

        /// <summary>The container of each item, in the order of <see cref="ItemList"/>.</summary>
        internal IReadOnlyList<FrameworkElement> Containers => _containers;

        void SourceChanged(object sender, Collections.Specialized.NotifyCollectionChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
                OnItemsChanged();
            else
                Dispatcher.BeginInvoke(OnItemsChanged);
        }

        /// <summary>
        /// Every change discards and rebuilds all containers and template trees, so state held in
        /// an old container is lost after any add or remove. Silverlight generates containers only
        /// for the items that changed.
        /// </summary>
        internal virtual void OnItemsChanged()
        {
            foreach (var c in _containers)
                Adopt(c, false);
            _containers.Clear();
            foreach (var item in ItemList)
            {
                var container = item as FrameworkElement;
                if (container == null)
                {
                    var presenter = new ContentPresenter { Content = item, DataContext = item };
                    presenter.Child = _itemTemplate?.LoadContent() as FrameworkElement;
                    container = presenter;
                }
                _containers.Add(container);
                Adopt(container);
                OnContainerRealized(container, item);
            }
        }

        internal virtual void OnContainerRealized(FrameworkElement container, object item) { }

        internal override IEnumerable<object> LogicalChildren => _containers;
    }

    /// <summary>Look-only: the panel of the items is not used.</summary>
    public class ItemsPanelTemplate : DependencyObject { }
}
