using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows.Controls;

namespace C1.Phone
{
    /// <summary>
    /// A list the user scrolls through endlessly, the last item followed by the first; one item is selected.
    /// The columns of <see cref="C1DateSelector"/> and <see cref="C1TimeSelector"/>.
    /// </summary>
    public class C1LoopingList : Control
    {
        private IEnumerable _itemsSource;
        private List<object> _items = new List<object>();
        private object _selectedItem;

        /// <summary>
        /// Gets or sets whether only the items in view get containers (for long lists such as years).
        /// </summary>
        public bool IsVirtualizing { get; set; }

        /// <summary>
        /// Gets or sets the control whose group of lists this list belongs to.
        /// </summary>
        public ILoopingListGroupOwner GroupOwner { get; set; }

        /// <summary>
        /// Gets or sets the items of the list. A source that notifies changes is followed.
        /// </summary>
        public IEnumerable ItemsSource
        {
            get { return _itemsSource; }
            set
            {
                var oldSource = _itemsSource as INotifyCollectionChanged;
                if (oldSource != null)
                {
                    oldSource.CollectionChanged -= OnSourceCollectionChanged;
                }
                _itemsSource = value;
                var newSource = value as INotifyCollectionChanged;
                if (newSource != null)
                {
                    newSource.CollectionChanged += OnSourceCollectionChanged;
                }
                OnSourceCollectionChanged(value, null);
            }
        }

        /// <summary>
        /// Gets the items shown, read from <see cref="ItemsSource"/> once per change.
        /// </summary>
        public IList Items
        {
            get { return _items.AsReadOnly(); }
        }

        /// <summary>
        /// Gets or sets the selected item; null when none is selected.
        /// </summary>
        public object SelectedItem
        {
            get { return _selectedItem; }
            set { SelectedIndex = _items.IndexOf(value); }
        }

        /// <summary>
        /// Gets or sets the index of the selected item; -1 when none is selected. An index outside the
        /// items selects none (the owner may fit the items after it has set the index).
        /// </summary>
        public int SelectedIndex
        {
            get { return _selectedItem == null ? -1 : _items.IndexOf(_selectedItem); }
            set { Select(value < 0 || value >= _items.Count ? null : _items[value]); }
        }

        /// <summary>
        /// Occurs when the selected item changes.
        /// </summary>
        public event SelectionChangedEventHandler SelectionChanged;

        private void Select(object item)
        {
            if (Equals(item, _selectedItem))
            {
                return;
            }
            var oldItem = _selectedItem;
            _selectedItem = item;
            if (SelectionChanged != null)
            {
                SelectionChanged(this, new SelectionChangedEventArgs(oldItem == null ? new object[0] : new[] { oldItem }, item == null ? new object[0] : new[] { item }));
            }
        }

        /// <summary>
        /// Takes in added items, else reads the items again; a selected item that is gone leaves the list
        /// without a selection.
        /// </summary>
        private void OnSourceCollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            if (e != null && e.Action == NotifyCollectionChangedAction.Add && e.NewStartingIndex >= 0)
            {
                _items.InsertRange(e.NewStartingIndex, e.NewItems.Cast<object>());
                return;
            }
            _items = _itemsSource == null ? new List<object>() : _itemsSource.Cast<object>().ToList();
            if (_selectedItem != null && !_items.Contains(_selectedItem))
            {
                Select(null);
            }
        }
    }

    /// <summary>
    /// The container of an item of a <see cref="C1LoopingList"/>.
    /// </summary>
    public class C1LoopingListItem : ContentControl
    {
    }
}
