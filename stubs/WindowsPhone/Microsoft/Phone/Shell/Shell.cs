// Stand-in for Microsoft.Phone.Shell of Windows Phone 8: the application bar (its buttons and menu items
// are pressed at the device with `menu TEXT`), PhoneApplicationService (State, idle detection, the
// launching/closing events the device raises), SystemTray and its ProgressIndicator.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;

namespace Microsoft.Phone.Shell
{
    public enum ApplicationBarMode { Default, Minimized }

    public interface IApplicationBarMenuItem
    {
        bool IsEnabled { get; set; }
        string Text { get; set; }
        event EventHandler Click;
    }

    public interface IApplicationBarIconButton : IApplicationBarMenuItem
    {
        Uri IconUri { get; set; }
    }

    public interface IApplicationBar
    {
        bool IsVisible { get; set; }
        bool IsMenuEnabled { get; set; }
        double Opacity { get; set; }
        Color BackgroundColor { get; set; }
        Color ForegroundColor { get; set; }
        ApplicationBarMode Mode { get; set; }
        IList Buttons { get; }
        IList MenuItems { get; }
        event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;
    }

    public class ApplicationBarStateChangedEventArgs : EventArgs
    {
        public bool IsMenuVisible { get; internal set; }
    }

    [ContentProperty("Buttons")]
    public class ApplicationBar : IApplicationBar
    {
        public bool IsVisible { get; set; } = true;
        public bool IsMenuEnabled { get; set; } = true;
        public double Opacity { get; set; } = 1;
        public Color BackgroundColor { get; set; }
        public Color ForegroundColor { get; set; }
        public ApplicationBarMode Mode { get; set; }
        public double DefaultSize => 72;
        public double MiniSize => 30;
        public IList Buttons { get; } = new List<object>();
        public IList MenuItems { get; } = new List<object>();

        /// <summary>
        /// This stub never raises StateChanged, unlike the phone's ApplicationBar, which raises it
        /// when its menu opens or closes.
        /// </summary>
        public event EventHandler<ApplicationBarStateChangedEventArgs> StateChanged;
    }

    public class ApplicationBarMenuItem : IApplicationBarMenuItem
    {
        public ApplicationBarMenuItem() { }
        public ApplicationBarMenuItem(string text) { Text = text; }

        public bool IsEnabled { get; set; } = true;
        public string Text { get; set; }

        public event EventHandler Click;

        /// <summary>A press at the device, when enabled.</summary>
        internal void PerformClick() { if (IsEnabled) Click?.Invoke(this, EventArgs.Empty); }
    }

    public class ApplicationBarIconButton : IApplicationBarIconButton
    {
        public ApplicationBarIconButton() { }
        public ApplicationBarIconButton(Uri iconUri) { IconUri = iconUri; }

        public bool IsEnabled { get; set; } = true;
        public string Text { get; set; }
        public Uri IconUri { get; set; }

        public event EventHandler Click;

        internal void PerformClick() { if (IsEnabled) Click?.Invoke(this, EventArgs.Empty); }
    }

    public enum IdleDetectionMode { Enabled, Disabled }

    public enum StartupMode { Launch, Activate }

    public sealed class LaunchingEventArgs : EventArgs { }
    public sealed class ClosingEventArgs : EventArgs { }
    public sealed class ActivatedEventArgs : EventArgs { public bool IsApplicationInstancePreserved { get; internal set; } }
    public sealed class DeactivatedEventArgs : EventArgs { }

    public class PhoneApplicationService
    {
        public PhoneApplicationService() { Current = this; }

        public static PhoneApplicationService Current { get; internal set; }

        public IDictionary<string, object> State { get; } = new Dictionary<string, object>();
        public IdleDetectionMode ApplicationIdleDetectionMode { get; set; }
        public IdleDetectionMode UserIdleDetectionMode { get; set; }
        /// <summary>
        /// This stub always reports Launch, while the phone reports Activate when the app comes
        /// back after being deactivated.
        /// </summary>
        public StartupMode StartupMode => StartupMode.Launch;

        public event EventHandler<LaunchingEventArgs> Launching;
        public event EventHandler<ClosingEventArgs> Closing;
        public event EventHandler<ActivatedEventArgs> Activated;
        public event EventHandler<DeactivatedEventArgs> Deactivated;

        internal void RaiseLaunching() => Launching?.Invoke(this, new LaunchingEventArgs());
        internal void RaiseClosing() => Closing?.Invoke(this, new ClosingEventArgs());
        internal void RaiseDeactivated() => Deactivated?.Invoke(this, new DeactivatedEventArgs());
        /// <summary>
        /// Here every activation reports a preserved instance, while the phone reports false when
        /// the app was tombstoned and its objects must be rebuilt from State.
        /// </summary>
        internal void RaiseActivated() => Activated?.Invoke(this, new ActivatedEventArgs { IsApplicationInstancePreserved = true });
    }

    /// <summary>
    /// This stub uses plain properties, so changing them notifies no binding, while the phone's
    /// ProgressIndicator backs them with dependency properties that XAML can bind.
    /// </summary>
    public class ProgressIndicator : DependencyObject
    {
        public bool IsVisible { get; set; }
        public bool IsIndeterminate { get; set; }
        public string Text { get; set; }
        public double? Value { get; set; }
    }

    public static class SystemTray
    {
        public static readonly DependencyProperty IsVisibleProperty = DependencyProperty.RegisterAttached("IsVisible", typeof(bool), typeof(SystemTray), new PropertyMetadata(true));
        public static readonly DependencyProperty ProgressIndicatorProperty = DependencyProperty.RegisterAttached("ProgressIndicator", typeof(ProgressIndicator), typeof(SystemTray), null);
        public static readonly DependencyProperty OpacityProperty = DependencyProperty.RegisterAttached("Opacity", typeof(double), typeof(SystemTray), new PropertyMetadata(1.0));

        /// <summary>Whether the current page shows the system tray (the phone's static property).</summary>
        public static bool IsVisible { get; set; } = true;

        public static bool GetIsVisible(DependencyObject element) => (bool)element.GetValue(IsVisibleProperty);
        public static void SetIsVisible(DependencyObject element, bool isVisible) => element.SetValue(IsVisibleProperty, isVisible);
        public static ProgressIndicator GetProgressIndicator(DependencyObject element) => (ProgressIndicator)element.GetValue(ProgressIndicatorProperty);
        public static void SetProgressIndicator(DependencyObject element, ProgressIndicator progressIndicator) => element.SetValue(ProgressIndicatorProperty, progressIndicator);
        public static double GetOpacity(DependencyObject element) => (double)element.GetValue(OpacityProperty);
        public static void SetOpacity(DependencyObject element, double opacity) => element.SetValue(OpacityProperty, opacity);
    }
}
