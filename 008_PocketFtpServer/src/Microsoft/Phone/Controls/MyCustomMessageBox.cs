using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// The app's message box in the toolkit CustomMessageBox's form: caption, title, message, a content
    /// element and up to two buttons, shown in a popup over the page until a button or Dismiss closes it.
    /// </summary>
    public class MyCustomMessageBox
    {
        readonly Popup _popup = new Popup { Name = "messageBox" };

        readonly TextBlock _caption = new TextBlock(), _title = new TextBlock(), _message = new TextBlock();

        // The texts stay shown as they change while the box is open (progress titles, a refused name).
        public string Caption { get { return _caption.Text; } set { _caption.Text = value; } }
        public string Title { get { return _title.Text; } set { _title.Text = value; } }
        public string Message { get { return _message.Text; } set { _message.Text = value; } }
        public object DataContext { get; set; }
        public object Content { get; set; }
        public object LeftButtonContent { get; set; }
        public object RightButtonContent { get; set; }
        public bool IsFullScreen { get; set; }
        public bool IsDismissed { get; set; }

        public event EventHandler OnShown;
        public event EventHandler<DismissingEventArgs> Dismissing;
        public event EventHandler<DismissedEventArgs> Dismissed;

        public void Show()
        {
            Show(false);
        }

        public void Show(bool dontTransit)
        {
            var panel = new StackPanel();
            foreach (var text in new[] { _caption, _title, _message })
            {
                (text.Parent as Panel)?.Children.Remove(text);
                panel.Children.Add(text);
            }
            if (Content is UIElement element)
                panel.Children.Add(element);
            else if (Content != null)
                panel.Children.Add(new TextBlock { Text = Content.ToString() });
            AddButton(panel, LeftButtonContent, CustomMessageBoxResult.LeftButton);
            AddButton(panel, RightButtonContent, CustomMessageBoxResult.RightButton);
            _popup.Child = panel;
            IsDismissed = false;
            _popup.IsOpen = true;
            OnShown?.Invoke(this, EventArgs.Empty);
        }

        void AddButton(Panel panel, object content, CustomMessageBoxResult result)
        {
            if (content == null)
                return;
            var button = new Button { Content = content };
            button.Click += (s, e) => Close(result);
            panel.Children.Add(button);
        }

        public void Dismiss()
        {
            Close(CustomMessageBoxResult.None);
        }

        void Close(CustomMessageBoxResult result)
        {
            if (IsDismissed)
                return;
            var args = new DismissingEventArgs(result);
            Dismissing?.Invoke(this, args);
            if (args.Cancel)
                return;
            _popup.IsOpen = false;
            // Callers' Dismissed handlers test IsDismissed themselves (MBStatic's answer once), so it is set after them.
            Dismissed?.Invoke(this, new DismissedEventArgs(result));
            IsDismissed = true;
        }
    }
}
