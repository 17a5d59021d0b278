// The device stand-in: does what the phone does to start an app and shows it to a person (or a test) as
// text. Start loads the app's assembly, reads its embedded Properties/WMAppManifest.xml (start page, audio
// agent), creates its App (the x:Class of the embedded XAML whose root is Application), raises Launching,
// navigates the app's frame to the start page and runs the UI loop on its own thread. Run takes one typed
// touch and returns the page as printed after the app went idle. "share FILE" and "sharepicture FILE" do what the
// phone does when another app or the photos hub hands this app a file: a token for it, and the app opened with it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Xml.Linq;
using Microsoft.Phone.BackgroundAudio;
using Microsoft.Phone.Controls;
using Microsoft.Phone.Shell;
using WindowsPhone;

namespace PhoneDevice
{
    public sealed class Device : IDisposable
    {
        public const string Help = "commands: tap NAME [ITEM] | tap NAME X,Y | flick NAME left|right | pinch NAME SCALE | hold NAME [ITEM] | type NAME TEXT | select NAME ITEM | menu TEXT | answer BUTTON | back | switch | wait SECONDS | share FILE | sharepicture FILE | quit";

        readonly string _app;
        System.Windows.Threading.Dispatcher _dispatcher;
        Thread _uiThread;
        PhoneApplicationFrame _frame;
        string _startPage;

        /// <param name="app">The app's assembly: a path to its .dll or its name (default PocketFtpServer).</param>
        public Device(string app = null) { _app = string.IsNullOrEmpty(app) ? "PocketFtpServer" : app; }

        /// <summary>How long the app must stay without work to count as idle after a command.</summary>
        public TimeSpan Quiet { get; set; } = TimeSpan.FromMilliseconds(150);

        /// <summary>The longest wait for the app to go idle after a command.</summary>
        public TimeSpan MaxWait { get; set; } = TimeSpan.FromSeconds(30);

        public bool IsRunning => _uiThread != null;

        /// <summary>Starts the app as the phone does and returns its first page.</summary>
        public string Start()
        {
            var assembly = _app.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? Assembly.LoadFrom(_app) : Assembly.Load(_app);
            var manifest = XDocument.Load(XamlLoader.OpenResource(assembly, "Properties/WMAppManifest.xml")
                                          ?? throw new InvalidOperationException(assembly.GetName().Name + " embeds no Properties/WMAppManifest.xml"));
            string startPage = _startPage = manifest.Descendants().First(e => e.Name.LocalName == "DefaultTask").Attribute("NavigationPage").Value;
            var agent = manifest.Descendants().FirstOrDefault(e => e.Name.LocalName == "BackgroundServiceAgent" && (string)e.Attribute("Specifier") == "AudioPlayerAgent");
            BackgroundAudioPlayer.AgentType = agent == null ? null : Assembly.Load((string)agent.Attribute("Source")).GetType((string)agent.Attribute("Type"), true);
            var appType = assembly.GetManifestResourceNames().Where(n => n.EndsWith(".xaml", StringComparison.OrdinalIgnoreCase))
                .Select(n => XamlLoader.Read(assembly, n)).Where(r => r.Name.LocalName == "Application")
                .Select(r => assembly.GetType(XamlLoader.ClassOf(r), true)).FirstOrDefault()
                ?? throw new InvalidOperationException(assembly.GetName().Name + " embeds no App.xaml");

            PhoneState.Reset();
            _dispatcher = Deployment.Current.Dispatcher;
            // The phone has one UI thread: a loop another host left running (a library test's) ends first, and the
            // start's work waits until the new loop runs, so no work runs on two threads at once.
            if (!_dispatcher.CheckAccess())
            {
                _dispatcher.Stop();
                while (!_dispatcher.CheckAccess())
                    Thread.Sleep(10);
            }
            _dispatcher.Clear();
            _uiThread = new Thread(_dispatcher.Run) { IsBackground = true, Name = "UI thread" };
            _uiThread.Start();
            while (_dispatcher.CheckAccess())
                Thread.Sleep(1);
            try
            {
                _dispatcher.Invoke(() =>
                {
                    PhoneApplicationFrame.LastCreated = null;
                    PhoneApplicationService.Current = null;
                    var app = (Application)Activator.CreateInstance(appType);
                    PhoneApplicationService.Current?.RaiseLaunching();
                    _frame = app.RootVisual as PhoneApplicationFrame ?? PhoneApplicationFrame.LastCreated
                             ?? throw new InvalidOperationException("The app made no PhoneApplicationFrame");
                    return _frame.Navigate(new Uri(startPage.StartsWith("/") ? startPage : "/" + startPage, UriKind.Relative));
                });
            }
            catch
            {
                Stop();
                throw;
            }
            return Settle(() => null);
        }

        /// <summary>Does one command line and returns what the device shows then.</summary>
        public string Run(string line)
        {
            if (!IsRunning)
                return "the app is not running";
            var words = Split(line);
            string verb = words.Count > 0 ? words[0].ToLowerInvariant() : "";
            string Arg(int i) => words.Count > i ? words[i] : null;
            switch (verb)
            {
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds(double.Parse(Arg(1) ?? "1", CultureInfo.InvariantCulture)));
                    return Settle(() => null);
                case "switch":
                    // The person leaves for the start screen and comes back: the app stays in memory.
                    return Ui(() => { PhoneApplicationService.Current?.RaiseDeactivated(); PhoneApplicationService.Current?.RaiseActivated(); return null; });
                case "quit":
                    _dispatcher.Invoke(() => { PhoneApplicationService.Current?.RaiseClosing(); return 0; });
                    Stop();
                    return "the app closed";
                case "tap": return UiOnItem(() => Tap(Arg(1), Arg(2), false));
                case "hold": return UiOnItem(() => Tap(Arg(1), Arg(2), true));
                case "flick": return Ui(() => Touch(Arg(1), e => e.RaiseFlick(string.Equals(Arg(2), "right", StringComparison.OrdinalIgnoreCase) ? 300 : -300)));
                case "pinch": return Ui(() => Touch(Arg(1), e => e.RaisePinch(double.Parse(Arg(2) ?? "2", CultureInfo.InvariantCulture))));
                case "type": return Ui(() => Type(Arg(1), Rest(line, 2)));
                case "select": return UiOnItem(() => Select(Arg(1), Arg(2)));
                case "menu": return Ui(() => Menu(Rest(line, 1)));
                case "answer": return Ui(() => Answer(Rest(line, 1)));
                case "back": return Ui(Back);
                case "share": return Ui(() => Open("/FileTypeAssociation?fileToken=" + Windows.Phone.Storage.SharedAccess.SharedStorageAccessManager.AddFile(Rest(line, 1))));
                case "sharepicture": return Ui(() => Open("/" + _startPage.TrimStart('/') + "?Action=ShareContent&FileId=" + Uri.EscapeDataString(Microsoft.Xna.Framework.Media.PhoneExtensions.MediaLibraryExtensions.AddPictureToken(Rest(line, 1)))));
                default: return "? " + Help;
            }
        }

        /// <summary>Words, where "double quotes" keep spaces in one word.</summary>
        static List<string> Split(string line)
        {
            var words = new List<string>();
            for (int i = 0; i < line.Length;)
            {
                if (char.IsWhiteSpace(line[i])) { i++; continue; }
                if (line[i] == '"')
                {
                    int end = line.IndexOf('"', i + 1);
                    if (end < 0) end = line.Length;
                    words.Add(line.Substring(i + 1, end - i - 1));
                    i = end + 1;
                }
                else
                {
                    int end = i;
                    while (end < line.Length && !char.IsWhiteSpace(line[end])) end++;
                    words.Add(line.Substring(i, end - i));
                    i = end;
                }
            }
            return words;
        }

        /// <summary>The rest of the line after the first n words (unquoted if it is one quoted word).</summary>
        static string Rest(string line, int n)
        {
            var words = Split(line);
            if (words.Count == n + 1)
                return words[n];
            string rest = line.TrimStart();
            for (int i = 0; i < n; i++)
            {
                rest = rest.StartsWith("\"") ? rest.Substring(rest.IndexOf('"', 1) + 1) : rest.Substring(Math.Min(rest.Length, rest.IndexOfAny(new[] { ' ', '\t' }) < 0 ? rest.Length : rest.IndexOfAny(new[] { ' ', '\t' })));
                rest = rest.TrimStart();
            }
            return rest;
        }

        /// <summary>Queues the touch on the UI thread; its message is read once the app is idle (a message box may hold it).</summary>
        string Ui(Func<string> action)
        {
            string message = null;
            _dispatcher.BeginInvoke(() => message = action());
            return Settle(() => message);
        }

        /// <summary>Like Ui, but an item the list does not show yet is waited for (up to MaxWait), as a person waits to see it.</summary>
        string UiOnItem(Func<string> action)
        {
            var end = DateTime.UtcNow + MaxWait;
            string page = Ui(action);
            while (page.StartsWith("? ") && page.Split('\n')[0].Contains(" has no item ") && DateTime.UtcNow < end)
            {
                Thread.Sleep(100);
                page = Ui(action);
            }
            return page;
        }

        /// <summary>
        /// Waits until the app is idle, then prints the page (after the message of the command, if any). Work the app
        /// queued for the thread pool and not yet started counts as not idle: a busy pool starts it late.
        /// </summary>
        string Settle(Func<string> messageOf)
        {
            var end = DateTime.UtcNow + MaxWait;
            while (DateTime.UtcNow < end && !(_dispatcher.IsIdle(Quiet) && ThreadPool.PendingWorkItemCount == 0))
                Thread.Sleep(10);
            var text = new StringBuilder();
            string message = _dispatcher.Invoke(messageOf);
            if (message != null)
                text.AppendLine(message);
            if (_dispatcher.Invoke(() => Application.Current.Terminated))
            {
                Stop();
                return text + "the app closed";
            }
            text.Append(_dispatcher.Invoke(Print));
            return text.ToString().TrimEnd();
        }

        public void Stop()
        {
            if (_uiThread == null)
                return;
            _dispatcher.Stop();
            _uiThread.Join(TimeSpan.FromSeconds(10));
            _uiThread = null;
        }

        public void Dispose() => Stop();

        // ---- touches (on the UI thread) ----

        string Tap(string name, string item, bool hold)
        {
            var target = Find(name);
            if (target == null)
                return "? no element " + name;
            var point = item == null || target is ItemsControl ? null : item.Split(',');
            if (point != null && point.Length == 2 && double.TryParse(point[0], NumberStyles.Float, CultureInfo.InvariantCulture, out double x)
                && double.TryParse(point[1], NumberStyles.Float, CultureInfo.InvariantCulture, out double y))
            {
                // A point in the coordinates of the canvas under the element: the last (topmost) element placed there.
                var hit = Tree(target).LastOrDefault(e => e.ReadLocalValue(Canvas.LeftProperty) != DependencyProperty.UnsetValue
                    && e.ReadLocalValue(Canvas.TopProperty) != DependencyProperty.UnsetValue
                    && x >= Canvas.GetLeft(e) && x <= Canvas.GetLeft(e) + e.ActualWidth && y >= Canvas.GetTop(e) && y <= Canvas.GetTop(e) + e.ActualHeight);
                if (hit == null)
                    return $"? nothing of {name} at {item}";
                hit.RaiseTouch(hold);
                return null;
            }
            if (item != null || target is ItemsControl && !(target is ContextMenu) && !(target is MenuItem))
            {
                var list = target as ItemsControl;
                if (list == null)
                    return $"? {name} has no items";
                int index = FindItem(list, item);
                if (index < 0)
                    return $"? {name} has no item {item}";
                var container = list.Containers[index];
                if (container is MenuItem menuItem && !hold)
                {
                    menuItem.PerformClick();
                    return null;
                }
                if (list is Selector selector && !hold)
                    selector.SelectedItem = list.ItemList[index];
                target = Deepest(container);
            }
            if (hold)
            {
                target.RaiseTouch(true);
                for (var e = target; e != null; e = e.Parent as FrameworkElement)
                {
                    var menu = ContextMenuService.GetContextMenu(e);
                    if (menu != null)
                    {
                        menu.IsOpen = true;
                        break;
                    }
                }
                return null;
            }
            switch (target)
            {
                case MenuItem menuItem: menuItem.PerformClick(); break;
                case ToggleSwitch toggle: toggle.Toggle(); break;
                case ButtonBase button: button.PerformClick(); break;
                case Control control when control is TextBox || control is PasswordBox: control.Focus(); break;
                default: target.RaiseTouch(false); break;
            }
            return null;
        }

        /// <summary>A finger (or two) on the named element: flick, pinch.</summary>
        string Touch(string name, Action<FrameworkElement> touch)
        {
            var target = Find(name);
            if (target == null)
                return "? no element " + name;
            touch(target);
            return null;
        }

        /// <summary>What the phone does when another app hands this one a file: opens the app at the address that carries its token.</summary>
        string Open(string address)
        {
            _frame.Navigate(new Uri(address, UriKind.Relative));
            return null;
        }

        static FrameworkElement Deepest(FrameworkElement e)
        {
            FrameworkElement child;
            while ((child = e.LogicalChildren.OfType<FrameworkElement>().FirstOrDefault(Visible)) != null)
                e = child;
            return e;
        }

        string Type(string name, string text)
        {
            text = text ?? "";
            var found = Find(name);
            // A panel or popup (e.g. a message box) that holds a text box without a name stands for its first one.
            if (found != null && !(found is TextBox || found is PasswordBox || found is RangeBase || found is TimePicker || found is Microsoft.PlayerFramework.MediaPlayer))
                found = Tree(found).FirstOrDefault(e => e is TextBox || e is PasswordBox) ?? found;
            switch (found)
            {
                case null: return "? no element " + name;
                case TextBox box: box.Focus(); box.Text = text; box.SelectionStart = text.Length; return null;
                case PasswordBox box: box.Focus(); box.Password = text; return null;
                case RangeBase range: range.Value = double.Parse(text, CultureInfo.InvariantCulture); return null;
                case TimePicker picker: picker.Value = DateTime.Parse(text, CultureInfo.InvariantCulture); return null;
                // The player's volume control: 0 to 1.
                case Microsoft.PlayerFramework.MediaPlayer player: player.Volume = double.Parse(text, CultureInfo.InvariantCulture); return null;
                default: return $"? {name} takes no text";
            }
        }

        string Select(string name, string item)
        {
            var selector = Find(name) as Selector;
            if (selector == null)
                return $"? {name} is no list to select from";
            int index = FindItem(selector, item);
            if (index < 0)
                return $"? {name} has no item {item}";
            selector.SelectedItem = selector.ItemList[index];
            return null;
        }

        string Menu(string text)
        {
            var bar = (_frame.Content as PhoneApplicationPage)?.ApplicationBar;
            if (bar == null || !bar.IsVisible)
                return "? no application bar";
            var all = bar.Buttons.Cast<object>().Concat(bar.IsMenuEnabled ? bar.MenuItems.Cast<object>() : Enumerable.Empty<object>());
            var found = all.OfType<IApplicationBarMenuItem>().FirstOrDefault(b => string.Equals(b.Text, text, StringComparison.OrdinalIgnoreCase));
            if (found == null)
                return "? no application bar item " + text;
            if (!found.IsEnabled)
                return $"? {text} is disabled";
            (found as ApplicationBarIconButton)?.PerformClick();
            (found as ApplicationBarMenuItem)?.PerformClick();
            return null;
        }

        string Answer(string button)
        {
            var top = PhoneState.Open.LastOrDefault();
            if (top is MessageBox box)
                return box.Answer(button) ? null : "? the message box has no button " + button;
            if (top is FrameworkElement overlay)
            {
                var found = Tree(overlay).FirstOrDefault(e => e is ButtonBase b && Same(Text(b.Content), button));
                if (found != null)
                {
                    ((ButtonBase)found).PerformClick();
                    return null;
                }
            }
            return "? no message box";
        }

        string Back()
        {
            var top = PhoneState.Open.LastOrDefault();
            if (top is ContextMenu menu)
            {
                menu.IsOpen = false;
                return null;
            }
            if (top is MessageBox box)
            {
                box.Answer(null);
                return null;
            }
            if (_frame.PressBackKey())
                return null;
            PhoneApplicationService.Current?.RaiseClosing();
            Application.Current.Terminate();
            return null;
        }

        // ---- finding what the person means ----

        /// <summary>The visible element named so (x:Name), else a button, menu item or switch showing that text, else the element printed so (a text, "[text]" of a text box); what is open over the page comes first.</summary>
        FrameworkElement Find(string name)
        {
            if (name == null)
                return null;
            var roots = PhoneState.Open.OfType<FrameworkElement>().Reverse().ToList();
            if (_frame.Content is FrameworkElement page)
                roots.Add(page);
            var all = roots.SelectMany(Tree).ToList();
            return all.FirstOrDefault(e => e.Name == name)
                   ?? all.FirstOrDefault(e => Same(Label(e), name))
                   ?? all.FirstOrDefault(e => string.Equals(Label(e), name, StringComparison.OrdinalIgnoreCase))
                   ?? all.FirstOrDefault(e => Same(Describe(e), name));
        }

        static bool Same(string a, string b) => a != null && b != null && string.Equals(a.Trim(), b.Trim(), StringComparison.OrdinalIgnoreCase);

        /// <summary>The text of a button-like element.</summary>
        static string Label(FrameworkElement e)
        {
            switch (e)
            {
                case MenuItem m: return Text(m.Header);
                case ToggleSwitch t: return Text(t.Header);
                case ButtonBase b: return Text(b.Content);
                default: return null;
            }
        }

        /// <summary>The index of the item: its shown text, a text inside it, or its number.</summary>
        static int FindItem(ItemsControl list, string item)
        {
            var items = list.ItemList;
            for (int i = 0; i < items.Count; i++)
                if (Same(ItemText(list, i), item) || Tree(list.Containers[i]).OfType<TextBlock>().Any(t => Same(t.Text, item)))
                    return i;
            return int.TryParse(item, out int index) && index >= 0 && index < items.Count ? index : -1;
        }

        static bool Visible(FrameworkElement e) => e.Visibility == Visibility.Visible;

        /// <summary>The element and the visible elements below it.</summary>
        static IEnumerable<FrameworkElement> Tree(FrameworkElement e)
        {
            if (!Visible(e))
                yield break;
            yield return e;
            foreach (var child in e.LogicalChildren.OfType<FrameworkElement>())
                foreach (var d in Tree(child))
                    yield return d;
        }

        // ---- printing ----

        string Print()
        {
            var text = new StringBuilder();
            var page = _frame.Content as FrameworkElement;
            text.AppendLine($"== {page?.GetType().Name} ({_frame.CurrentSource}) ==");
            if (page != null)
                PrintTree(text, page, 0);
            if (page is PhoneApplicationPage phonePage && phonePage.ApplicationBar is IApplicationBar bar && bar.IsVisible)
            {
                var buttons = bar.Buttons.OfType<IApplicationBarMenuItem>().Select(Item);
                var items = bar.MenuItems.OfType<IApplicationBarMenuItem>().Select(Item);
                text.AppendLine("app bar: " + string.Join(" ", buttons) + (bar.IsMenuEnabled && bar.MenuItems.Count > 0 ? " | menu: " + string.Join(" ", items) : ""));
            }
            var progress = page == null ? null : SystemTray.GetProgressIndicator(page);
            if (progress != null && progress.IsVisible)
                text.AppendLine("progress: " + progress.Text);
            foreach (var open in PhoneState.Open)
            {
                if (open is MessageBox box)
                    text.AppendLine($"message box: {box.Caption}: {box.Text} " + string.Join(" ", box.Buttons.Select(b => "[" + b + "]")));
                else if (open is ContextMenu menu)
                    text.AppendLine("context menu" + (menu.Name != null ? " " + menu.Name : "") + ": " + string.Join(" ", Tree(menu).OfType<MenuItem>().Select(m => "[" + Text(m.Header) + "]" + (m.IsEnabled ? "" : "(disabled)"))));
                else if (open is FrameworkElement popup)
                {
                    text.AppendLine("popup" + (popup.Name != null ? " " + popup.Name : "") + ":");
                    PrintTree(text, popup, 1);
                }
            }
            foreach (var notice in PhoneState.TakeNotices())
                text.AppendLine("! " + notice);
            return text.ToString();
        }

        static string Item(IApplicationBarMenuItem item) => "[" + item.Text + "]" + (item.IsEnabled ? "" : "(disabled)");

        /// <summary>Prints the visible elements that show something or have a name, indented by the printed ones above.</summary>
        static void PrintTree(StringBuilder text, FrameworkElement e, int depth)
        {
            if (!Visible(e))
                return;
            string shown = Describe(e);
            bool printed = shown != null || e.Name != null && !(e is Panel && e.Name == "LayoutRoot");
            if (printed)
                text.Append(' ', depth * 2).AppendLine((e.Name != null ? e.Name + ": " : "") + (shown ?? "(" + e.GetType().Name + ")")
                    + (e is Control c && !c.IsEnabled ? " (disabled)" : ""));
            if (e is ItemsControl list && !(e is ContextMenu))
            {
                var items = list.ItemList;
                var selected = (list as Selector)?.SelectedItem;
                for (int i = 0; i < items.Count; i++)
                    text.Append(' ', (depth + 1) * 2).AppendLine($"[{i}]{(selected != null && Equals(items[i], selected) ? "*" : "")} {ItemText(list, i)}");
                return;
            }
            if (e is ContentControl || e is ToggleSwitch)
                return;
            foreach (var child in e.LogicalChildren.OfType<FrameworkElement>())
                PrintTree(text, child, printed ? depth + 1 : depth);
        }

        /// <summary>What an element shows, or null for elements that show nothing of their own.</summary>
        static string Describe(FrameworkElement e)
        {
            switch (e)
            {
                case TextBlock t: return string.IsNullOrEmpty(t.Text) ? null : t.Text;
                case TextBox t: return "[" + t.Text + "]";
                case PasswordBox p: return "[" + new string('*', p.Password.Length) + "]";
                case ToggleSwitch s: return Text(s.Header) + " " + (s.IsChecked == true ? "(on)" : "(off)");
                case ToggleButton t: return (t.IsChecked == true ? "[x] " : "[ ] ") + Text(t.Content);
                case ButtonBase b: return "<" + Text(b.Content) + ">";
                case ProgressBar p: return p.IsIndeterminate ? "progress ..." : FormattableString.Invariant($"progress {p.Value}/{p.Maximum}");
                case RangeBase r: return FormattableString.Invariant($"{r.Value} ({r.Minimum}..{r.Maximum})");
                case TimePicker t: return t.ValueString;
                case Image i: return i.Source == null || i.Source is System.Windows.Media.Imaging.BitmapImage { UriSource: null, PixelWidth: 0 } ? null : "image " + i.Source + (i.RenderTransform is System.Windows.Media.ScaleTransform z && z.ScaleX != 1 ? FormattableString.Invariant($" zoomed {z.ScaleX}x") : "");
                case Microsoft.PlayerFramework.MediaPlayer m: return m.ToString();
                case PivotItem p: return "pivot " + Text(p.Header) + ": " + Text(p.Content);
                case ContentControl c when c.Content != null: return Text(c.Content);
                default: return null;
            }
        }

        /// <summary>The text of a content: a string, the texts shown inside an element, or the object's text.</summary>
        static string Text(object content)
        {
            if (content is FrameworkElement e)
                return string.Join(" ", Tree(e).Select(Describe).Where(d => d != null && !(d is string s && s.Length == 0)));
            return content?.ToString() ?? "";
        }

        /// <summary>An item as shown: the texts of its template, or its DisplayMemberPath, or its text.</summary>
        static string ItemText(ItemsControl list, int index)
        {
            var container = list.Containers[index];
            if (container is MenuItem m)
                return Text(m.Header);
            var texts = Tree(container).Select(Describe).Where(d => !string.IsNullOrEmpty(d)).ToList();
            if (texts.Count > 0)
                return string.Join(" | ", texts);
            var item = list.ItemList[index];
            if (list.DisplayMemberPath != null && item != null)
                return item.GetType().GetProperty(list.DisplayMemberPath)?.GetValue(item)?.ToString() ?? "";
            return item?.ToString() ?? "";
        }
    }
}
