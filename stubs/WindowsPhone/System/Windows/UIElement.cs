// Stand-in for System.Windows.UIElement, FrameworkElement, RoutedEventArgs and ResourceDictionary of
// Silverlight for Windows Phone. Elements form a logical tree (Parent, LogicalChildren) through which
// DataContext and Language are inherited and FindName looks up x:Name; touches the device makes raise Tap/Hold/mouse
// events that bubble up to the parents; Loaded/Unloaded are raised when a tree enters or leaves the
// frame or an open popup. No layout: ActualWidth/ActualHeight/RenderSize are the set Width/Height.
using System.Collections.Generic;
using System.Linq;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows
{
    public delegate void RoutedEventHandler(object sender, RoutedEventArgs e);

    public class RoutedEventArgs : EventArgs
    {
        public object OriginalSource { get; internal set; }
    }

    public delegate void RoutedPropertyChangedEventHandler<T>(object sender, RoutedPropertyChangedEventArgs<T> e);

    public class RoutedPropertyChangedEventArgs<T> : RoutedEventArgs
    {
        public RoutedPropertyChangedEventArgs(T oldValue, T newValue)
        {
            OldValue = oldValue;
            NewValue = newValue;
        }

        public T OldValue { get; }
        public T NewValue { get; }
    }

    public class ResourceDictionary : Dictionary<object, object>
    {
        public bool Contains(object key) => ContainsKey(key);
    }

    public partial class UIElement : DependencyObject
    {
        public static readonly DependencyProperty VisibilityProperty =
            DependencyProperty.Register("Visibility", typeof(Visibility), typeof(UIElement), new PropertyMetadata(Visibility.Visible));

        public Visibility Visibility
        {
            get { return (Visibility)GetValue(VisibilityProperty); }
            set { SetValue(VisibilityProperty, value); }
        }

        public double Opacity { get; set; } = 1;
        public Brush OpacityMask { get; set; }
        public Geometry Clip { get; set; }
        public bool IsHitTestVisible { get; set; } = true;
        public Transform RenderTransform { get; set; }
        public Point RenderTransformOrigin { get; set; }
        public Projection Projection { get; set; }
        public CacheMode CacheMode { get; set; }
        /// <summary>
        /// Always zero here, since there is no layout; in Silverlight the render size is what
        /// layout gave the element.
        /// </summary>
        public virtual Size RenderSize => new Size();

        public event EventHandler<GestureEventArgs> Tap;
        public event EventHandler<GestureEventArgs> DoubleTap;
        public event EventHandler<GestureEventArgs> Hold;
        public event MouseButtonEventHandler MouseLeftButtonDown;
        public event MouseButtonEventHandler MouseLeftButtonUp;
        public event RoutedEventHandler GotFocus;
        public event RoutedEventHandler LostFocus;

        /// <summary>The parent in the logical tree (null for UIElements that are no FrameworkElement).</summary>
        internal virtual UIElement ParentElement => null;

        /// <summary>A touch of the device: Tap (or Hold), then the mouse events, each bubbling up to the parents.</summary>
        internal void RaiseTouch(bool hold)
        {
            Bubble(e => { var a = new GestureEventArgs { OriginalSource = this }; (hold ? e.Hold : e.Tap)?.Invoke(e, a); return a.Handled; });
            // A hold raises no mouse button events in this stub, while on the device
            // MouseLeftButtonDown fires as the finger touches down, before the hold is recognized.
            if (hold)
                return;
            Bubble(e => { var a = new MouseButtonEventArgs { OriginalSource = this }; e.MouseLeftButtonDown?.Invoke(e, a); return a.Handled; });
            Bubble(e => { var a = new MouseButtonEventArgs { OriginalSource = this }; e.MouseLeftButtonUp?.Invoke(e, a); return a.Handled; });
        }

        void Bubble(Func<UIElement, bool> raise)
        {
            for (var e = this; e != null; e = e.ParentElement)
                if (raise(e))
                    return;
        }

        /// <summary>
        /// GotFocus and LostFocus reach only this element's handlers here, unlike Silverlight,
        /// where both bubble up to the parents.
        /// </summary>
        internal void RaiseGotFocus() => GotFocus?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
        internal void RaiseLostFocus() => LostFocus?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
    }

    public class FrameworkElement : UIElement
    {
        public static readonly DependencyProperty DataContextProperty =
            DependencyProperty.Register("DataContext", typeof(object), typeof(FrameworkElement), new PropertyMetadata(null));

        public static readonly DependencyProperty LanguageProperty =
            DependencyProperty.Register("Language", typeof(XmlLanguage), typeof(FrameworkElement), new PropertyMetadata(XmlLanguage.GetLanguage("en-US")));

        static FrameworkElement()
        {
            DataContextProperty.Inherits = true;
            LanguageProperty.Inherits = true;
        }

        Dictionary<string, object> _names;
        List<KeyValuePair<Reflection.PropertyInfo, Binding>> _bindings;
        object _boundSource;
        FrameworkElement _parent;

        public string Name { get; set; }
        public object Tag { get; set; }
        public Input.Cursor Cursor { get; set; }
        public double Width { get; set; } = double.NaN;
        public double Height { get; set; } = double.NaN;
        public double MinWidth { get; set; }
        public double MinHeight { get; set; }
        public double MaxWidth { get; set; } = double.PositiveInfinity;
        public double MaxHeight { get; set; } = double.PositiveInfinity;
        /// <summary>
        /// Without layout this is just Width, or 0 while Width is unset; in Silverlight ActualWidth
        /// and ActualHeight are the sizes layout computed.
        /// </summary>
        public double ActualWidth => double.IsNaN(Width) ? 0 : Width;
        public double ActualHeight => double.IsNaN(Height) ? 0 : Height;
        public override Size RenderSize => new Size(ActualWidth, ActualHeight);
        public Thickness Margin { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; } = HorizontalAlignment.Stretch;
        public VerticalAlignment VerticalAlignment { get; set; } = VerticalAlignment.Stretch;
        public FlowDirection FlowDirection { get; set; }
        public XmlLanguage Language
        {
            get { return (XmlLanguage)GetValue(LanguageProperty); }
            set { SetValue(LanguageProperty, value); }
        }

        public Style Style { get; set; }
        public ResourceDictionary Resources { get; set; } = new ResourceDictionary();

        public object DataContext
        {
            get { return GetValue(DataContextProperty); }
            set { SetValue(DataContextProperty, value); }
        }

        public DependencyObject Parent => _parent;

        internal bool IsLoaded { get; private set; }

        public event RoutedEventHandler Loaded;
        public event RoutedEventHandler Unloaded;
        /// <summary>
        /// Never raised by this stub, since nothing here changes a rendered size; Silverlight
        /// raises it when layout changes the element's size.
        /// </summary>
        public event SizeChangedEventHandler SizeChanged;

        internal override DependencyObject InheritanceParent => _parent;
        internal override UIElement ParentElement => _parent;

        /// <summary>The elements this one holds (children, content, items...).</summary>
        internal virtual IEnumerable<object> LogicalChildren => Enumerable.Empty<object>();

        internal IEnumerable<FrameworkElement> Descendants()
        {
            foreach (var child in LogicalChildren.OfType<FrameworkElement>())
            {
                yield return child;
                foreach (var d in child.Descendants())
                    yield return d;
            }
        }

        /// <summary>Makes this element the parent of a child (null to release it).</summary>
        internal void Adopt(object child, bool adopt = true)
        {
            var fe = child as FrameworkElement;
            if (fe == null)
                return;
            if (!adopt)
            {
                if (fe._parent == this)
                {
                    fe._parent = null;
                    fe.SetLoaded(false);
                }
                return;
            }
            fe._parent = this;
            fe.RefreshBindings();
            if (IsLoaded)
                fe.SetLoaded(true);
        }

        internal void SetLoaded(bool loaded)
        {
            if (IsLoaded == loaded)
                return;
            IsLoaded = loaded;
            (loaded ? Loaded : Unloaded)?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            foreach (var child in LogicalChildren.OfType<FrameworkElement>().ToList())
                child.SetLoaded(loaded);
        }

        /// <summary>The x:Names of the XAML this element was loaded from.</summary>
        internal Dictionary<string, object> NameScope => _names ?? (_names = new Dictionary<string, object>());

        internal bool HasNameScope => _names != null;

        public object FindName(string name)
        {
            object found;
            for (FrameworkElement e = this; e != null; e = e._parent)
                if (e._names != null && e._names.TryGetValue(name, out found))
                    return found;
            return this.Name == name ? this : Descendants().FirstOrDefault(d => d.Name == name);
        }

        internal void AddBinding(Reflection.PropertyInfo property, Binding binding)
        {
            (_bindings ?? (_bindings = new List<KeyValuePair<Reflection.PropertyInfo, Binding>>())).Add(new KeyValuePair<Reflection.PropertyInfo, Binding>(property, binding));
        }

        internal override void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            if (dp == DataContextProperty)
                RefreshBindings();
        }

        /// <summary>Sets the bound properties of this element and the elements below from their DataContext.</summary>
        internal void RefreshBindings()
        {
            ApplyBindings();
            foreach (var child in LogicalChildren.OfType<FrameworkElement>())
                if (child.ReadLocalValue(DataContextProperty) == DependencyProperty.UnsetValue)
                    child.RefreshBindings();
        }

        void ApplyBindings()
        {
            if (_bindings == null)
                return;
            var source = DataContext;
            if (!ReferenceEquals(source, _boundSource))
            {
                if (_boundSource is ComponentModel.INotifyPropertyChanged oldSource)
                    oldSource.PropertyChanged -= SourceChanged;
                _boundSource = source;
                if (source is ComponentModel.INotifyPropertyChanged newSource)
                    newSource.PropertyChanged += SourceChanged;
            }
            foreach (var b in _bindings)
                b.Value.Apply(this, b.Key);
        }

        void SourceChanged(object sender, ComponentModel.PropertyChangedEventArgs e)
        {
            if (Dispatcher.CheckAccess())
                ApplyBindings();
            else
                Dispatcher.BeginInvoke(ApplyBindings);
        }
    }

    public delegate void SizeChangedEventHandler(object sender, SizeChangedEventArgs e);

    public class SizeChangedEventArgs : RoutedEventArgs
    {
        public Size NewSize { get; internal set; }
        public Size PreviousSize { get; internal set; }
    }

    /// <summary>Look-only: a style is kept by name only.</summary>
    public class Style : DependencyObject { }
}

namespace System.Windows.Input
{
    public class GestureEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        /// <summary>
        /// Always the origin, whatever relativeTo is; on the device it gives the touch point
        /// relative to that element.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) => new Point();
    }

    public delegate void MouseButtonEventHandler(object sender, MouseButtonEventArgs e);

    public class MouseButtonEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        /// <summary>
        /// Returns the same fixed origin, whereas the device reports where the finger is.
        /// </summary>
        public Point GetPosition(UIElement relativeTo) => new Point();
    }
}
