// Stand-in for the controls of Silverlight for Windows Phone's System.Windows.Controls (Control,
// ContentControl, UserControl, panels, Border, TextBlock, TextBox, PasswordBox, buttons, range controls,
// Image, ScrollViewer) and System.Windows.Shapes.Rectangle. Properties hold values; events are raised when
// the code or the device (a tap, typed text) changes them; nothing is drawn or laid out.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;

namespace System.Windows.Controls
{
    public enum Orientation { Vertical, Horizontal }
    public enum ScrollBarVisibility { Disabled, Auto, Hidden, Visible }

    public partial class Control : FrameworkElement
    {
        public static readonly DependencyProperty IsEnabledProperty =
            DependencyProperty.Register("IsEnabled", typeof(bool), typeof(Control), new PropertyMetadata(true));

        public bool IsEnabled
        {
            get { return (bool)GetValue(IsEnabledProperty); }
            set { SetValue(IsEnabledProperty, value); }
        }

        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public Thickness Padding { get; set; }
        public HorizontalAlignment HorizontalContentAlignment { get; set; }
        public VerticalAlignment VerticalContentAlignment { get; set; }
        public bool IsTabStop { get; set; } = true;
        public ControlTemplate Template { get; set; }

        public event DependencyPropertyChangedEventHandler IsEnabledChanged;

        /// <summary>
        /// This stub always raises GotFocus and returns true, while Silverlight's Control.Focus
        /// returns false and moves no focus when the control cannot take it, for example when it is
        /// disabled or IsTabStop is false.
        /// </summary>
        public bool Focus()
        {
            RaiseGotFocus();
            return true;
        }

        internal override void OnValueChanged(DependencyProperty dp, object oldValue, object newValue)
        {
            base.OnValueChanged(dp, oldValue, newValue);
            if (dp == IsEnabledProperty)
                IsEnabledChanged?.Invoke(this, new DependencyPropertyChangedEventArgs(dp, oldValue, newValue));
        }
    }

    public delegate void DependencyPropertyChangedEventHandler(object sender, DependencyPropertyChangedEventArgs e);

    /// <summary>A control's template (see ControlTemplating.cs).</summary>
    public partial class ControlTemplate : DependencyObject { }

    [ContentProperty("Content")]
    public class ContentControl : Control
    {
        object _content;

        public object Content
        {
            get { return _content; }
            set
            {
                var old = _content;
                Adopt(old, false);
                _content = value;
                Adopt(value);
                OnContentChanged(old, value);
            }
        }

        public DataTemplate ContentTemplate { get; set; }

        protected virtual void OnContentChanged(object oldContent, object newContent) { }

        internal override IEnumerable<object> LogicalChildren { get { if (_content is FrameworkElement) yield return _content; } }
    }

    [ContentProperty("Content")]
    public class UserControl : Control
    {
        UIElement _content;

        public UIElement Content
        {
            get { return _content; }
            set
            {
                Adopt(_content, false);
                _content = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<object> LogicalChildren { get { if (_content != null) yield return _content; } }
    }

    /// <summary>Shows an item: the item is its Content and DataContext, the item template's tree its child.</summary>
    public class ContentPresenter : FrameworkElement
    {
        FrameworkElement _child;

        public object Content { get; set; }

        internal FrameworkElement Child
        {
            get { return _child; }
            set
            {
                Adopt(_child, false);
                _child = value;
                Adopt(value);
            }
        }

        internal override IEnumerable<object> LogicalChildren { get { if (_child != null) yield return _child; } }
    }

    public class UIElementCollection : Collection<UIElement>
    {
        readonly FrameworkElement _owner;

        internal UIElementCollection(FrameworkElement owner) { _owner = owner; }

        protected override void InsertItem(int index, UIElement item)
        {
            base.InsertItem(index, item);
            _owner.Adopt(item);
        }

        protected override void SetItem(int index, UIElement item)
        {
            _owner.Adopt(this[index], false);
            base.SetItem(index, item);
            _owner.Adopt(item);
        }

        protected override void RemoveItem(int index)
        {
            _owner.Adopt(this[index], false);
            base.RemoveItem(index);
        }

        protected override void ClearItems()
        {
            foreach (var item in this)
                _owner.Adopt(item, false);
            base.ClearItems();
        }
    }

    [ContentProperty("Children")]
    public class Panel : FrameworkElement
    {
        public Panel() { Children = new UIElementCollection(this); }

        public UIElementCollection Children { get; }
        public Brush Background { get; set; }

        internal override IEnumerable<object> LogicalChildren => Children;
    }

    public class RowDefinition : DependencyObject
    {
        public GridLength Height { get; set; } = new GridLength(1, GridUnitType.Star);
        /// <summary>
        /// This stub has no layout pass, so an absolute height is returned as it is, and Auto or
        /// star rows always give 0, while Silverlight gives the height measured by layout.
        /// </summary>
        public double ActualHeight => Height.IsAbsolute ? Height.Value : 0;
    }

    public class ColumnDefinition : DependencyObject
    {
        public GridLength Width { get; set; } = new GridLength(1, GridUnitType.Star);
        /// <summary>
        /// As with rows, this stub returns only absolute widths and gives 0 for Auto or star
        /// columns, because no layout is done.
        /// </summary>
        public double ActualWidth => Width.IsAbsolute ? Width.Value : 0;
    }

    public class Grid : Panel
    {
        public static readonly DependencyProperty RowProperty = DependencyProperty.RegisterAttached("Row", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty ColumnProperty = DependencyProperty.RegisterAttached("Column", typeof(int), typeof(Grid), null);
        public static readonly DependencyProperty RowSpanProperty = DependencyProperty.RegisterAttached("RowSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));
        public static readonly DependencyProperty ColumnSpanProperty = DependencyProperty.RegisterAttached("ColumnSpan", typeof(int), typeof(Grid), new PropertyMetadata(1));

        public Collection<RowDefinition> RowDefinitions { get; } = new Collection<RowDefinition>();
        public Collection<ColumnDefinition> ColumnDefinitions { get; } = new Collection<ColumnDefinition>();
        public bool ShowGridLines { get; set; }

        public static int GetRow(FrameworkElement element) => (int)element.GetValue(RowProperty);
        public static void SetRow(FrameworkElement element, int value) => element.SetValue(RowProperty, value);
        public static int GetColumn(FrameworkElement element) => (int)element.GetValue(ColumnProperty);
        public static void SetColumn(FrameworkElement element, int value) => element.SetValue(ColumnProperty, value);
        public static int GetRowSpan(FrameworkElement element) => (int)element.GetValue(RowSpanProperty);
        public static void SetRowSpan(FrameworkElement element, int value) => element.SetValue(RowSpanProperty, value);
        public static int GetColumnSpan(FrameworkElement element) => (int)element.GetValue(ColumnSpanProperty);
        public static void SetColumnSpan(FrameworkElement element, int value) => element.SetValue(ColumnSpanProperty, value);
    }

    public class StackPanel : Panel
    {
        public Orientation Orientation { get; set; }
    }

    public class Canvas : Panel
    {
        public static readonly DependencyProperty LeftProperty = DependencyProperty.RegisterAttached("Left", typeof(double), typeof(Canvas), null);
        public static readonly DependencyProperty TopProperty = DependencyProperty.RegisterAttached("Top", typeof(double), typeof(Canvas), null);
        public static readonly DependencyProperty ZIndexProperty = DependencyProperty.RegisterAttached("ZIndex", typeof(int), typeof(Canvas), null);

        public static double GetLeft(UIElement element) => (double)element.GetValue(LeftProperty);
        public static void SetLeft(UIElement element, double length) => element.SetValue(LeftProperty, length);
        public static double GetTop(UIElement element) => (double)element.GetValue(TopProperty);
        public static void SetTop(UIElement element, double length) => element.SetValue(TopProperty, length);
        public static int GetZIndex(UIElement element) => (int)element.GetValue(ZIndexProperty);
        public static void SetZIndex(UIElement element, int value) => element.SetValue(ZIndexProperty, value);
    }

    [ContentProperty("Child")]
    public class Border : FrameworkElement
    {
        UIElement _child;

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

        public Brush Background { get; set; }
        public Brush BorderBrush { get; set; }
        public Thickness BorderThickness { get; set; }
        public CornerRadius CornerRadius { get; set; }
        public Thickness Padding { get; set; }

        internal override IEnumerable<object> LogicalChildren { get { if (_child != null) yield return _child; } }
    }

    [ContentProperty("Text")]
    public class TextBlock : FrameworkElement
    {
        public string Text { get; set; } = "";
        public double FontSize { get; set; } = 20;
        public FontFamily FontFamily { get; set; }
        public Brush Foreground { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextTrimming TextTrimming { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public Thickness Padding { get; set; }
        public Documents.InlineCollection Inlines { get; } = new Documents.InlineCollection();
        public double LineHeight { get; set; }
        public LineStackingStrategy LineStackingStrategy { get; set; }
        public FontSource FontSource { get; set; }
    }

    public delegate void TextChangedEventHandler(object sender, TextChangedEventArgs e);

    public class TextChangedEventArgs : RoutedEventArgs { }

    public class TextBox : Control
    {
        string _text = "";

        public string Text
        {
            get { return _text; }
            set
            {
                value = value ?? "";
                if (_text == value)
                    return;
                _text = value;
                SelectionStart = Math.Min(SelectionStart, value.Length);
                SelectionLength = 0;
                TextChanged?.Invoke(this, new TextChangedEventArgs { OriginalSource = this });
            }
        }

        public int SelectionStart { get; set; }
        public int SelectionLength { get; set; }
        public string SelectedText => _text.Substring(SelectionStart, SelectionLength);
        public bool AcceptsReturn { get; set; }
        public bool IsReadOnly { get; set; }
        public int MaxLength { get; set; }
        public TextWrapping TextWrapping { get; set; }
        public TextAlignment TextAlignment { get; set; }
        public InputScope InputScope { get; set; }

        public event TextChangedEventHandler TextChanged;

        public void Select(int start, int length)
        {
            SelectionStart = start;
            SelectionLength = length;
        }

        public void SelectAll() => Select(0, _text.Length);
    }

    public sealed class PasswordBox : Control
    {
        string _password = "";

        public string Password
        {
            get { return _password; }
            set
            {
                _password = value ?? "";
                PasswordChanged?.Invoke(this, new RoutedEventArgs { OriginalSource = this });
            }
        }

        public char PasswordChar { get; set; } = '●';

        public event RoutedEventHandler PasswordChanged;
    }

    public class Button : ButtonBase { }

    public class CheckBox : ToggleButton { }

    public class RadioButton : ToggleButton
    {
        public string GroupName { get; set; }

        /// <summary>Checking one radio button unchecks the others of its group (or of its parent).</summary>
        protected override void OnToggle()
        {
            IsChecked = true;
            var parent = Parent as FrameworkElement;
            var others = GroupName != null
                ? (parent?.FindRoot() ?? this).Descendants().OfType<RadioButton>().Where(r => r.GroupName == GroupName)
                : (parent as Panel)?.Children.OfType<RadioButton>() ?? Enumerable.Empty<RadioButton>();
            foreach (var other in others.ToList())
                if (other != this)
                    other.IsChecked = false;
        }
    }

    public class ProgressBar : RangeBase
    {
        public ProgressBar() { Maximum = 100; }

        public bool IsIndeterminate { get; set; }
    }

    public class Slider : RangeBase
    {
        public Slider() { Maximum = 10; }

        public Orientation Orientation { get; set; } = Orientation.Horizontal;
    }

    public sealed class Image : FrameworkElement
    {
        public ImageSource Source { get; set; }
        public Stretch Stretch { get; set; } = Stretch.Uniform;

        /// <summary>
        /// This stub never raises ImageOpened or ImageFailed, unlike Silverlight's Image, which
        /// raises one of them once its source has loaded or failed to load.
        /// </summary>
        public event EventHandler<RoutedEventArgs> ImageOpened;
        public event EventHandler<ExceptionRoutedEventArgs> ImageFailed;
    }

    public sealed class ScrollViewer : ContentControl
    {
        public ScrollBarVisibility HorizontalScrollBarVisibility { get; set; } = ScrollBarVisibility.Disabled;
        public ScrollBarVisibility VerticalScrollBarVisibility { get; set; } = ScrollBarVisibility.Visible;
        public double VerticalOffset { get; private set; }
        public double HorizontalOffset { get; private set; }

        /// <summary>
        /// This stub stores the offset without clamping it, while Silverlight's ScrollViewer limits
        /// it to the range its content can actually scroll.
        /// </summary>
        public void ScrollToVerticalOffset(double offset) { VerticalOffset = offset; }
        public void ScrollToHorizontalOffset(double offset) { HorizontalOffset = offset; }
    }
}

namespace System.Windows
{
    public class ExceptionRoutedEventArgs : RoutedEventArgs
    {
        public Exception ErrorException { get; internal set; }
    }

    public static class FrameworkElementTree
    {
        /// <summary>The top of the logical tree this element is in.</summary>
        internal static FrameworkElement FindRoot(this FrameworkElement e)
        {
            while (e.Parent is FrameworkElement p)
                e = p;
            return e;
        }
    }
}

namespace System.Windows.Media
{
    public enum Stretch { None, Fill, Uniform, UniformToFill }
}

namespace System.Windows.Shapes
{
    public class Shape : FrameworkElement
    {
        public Brush Fill { get; set; }
        public Brush Stroke { get; set; }
        public double StrokeThickness { get; set; }
        public DoubleCollection StrokeDashArray { get; set; } = new DoubleCollection();
        public double StrokeDashOffset { get; set; }
        public PenLineCap StrokeStartLineCap { get; set; }
        public PenLineCap StrokeEndLineCap { get; set; }
        public PenLineJoin StrokeLineJoin { get; set; }
        public double StrokeMiterLimit { get; set; } = 10;
    }

    public sealed class Rectangle : Shape
    {
        public double RadiusX { get; set; }
        public double RadiusY { get; set; }
    }
}

namespace System.Windows.Input
{
    public enum InputScopeNameValue { Default, Url, EmailSmtpAddress, EmailNameOrAddress, Number, Digits, TelephoneNumber, Text, Chat, Search }

    public class InputScopeName
    {
        public InputScopeNameValue NameValue { get; set; }
    }

    public class InputScope
    {
        public List<InputScopeName> Names { get; } = new List<InputScopeName>();

        /// <summary>The XAML form: a name of <see cref="InputScopeNameValue"/>.</summary>
        public static InputScope Parse(string s)
        {
            var scope = new InputScope();
            scope.Names.Add(new InputScopeName { NameValue = (InputScopeNameValue)Enum.Parse(typeof(InputScopeNameValue), s, true) });
            return scope;
        }
    }
}
