// Stand-in for System.Windows.Media.Animation of Silverlight for Windows Phone: a storyboard that runs no
// animation; Begin completes it at once. (The XAML loader skips storyboards: they are look-only.)
namespace System.Windows.Media.Animation
{
    public abstract class Timeline : DependencyObject
    {
        public event EventHandler Completed;

        internal void RaiseCompleted() => Completed?.Invoke(this, EventArgs.Empty);
    }

    public sealed partial class Storyboard : Timeline
    {
        public void Begin() { Fill(); RaiseCompleted(); }
        public void Stop() { }
        public void Pause() { }
        public void Resume() { }
        public void SkipToFill() { }
    }
}
