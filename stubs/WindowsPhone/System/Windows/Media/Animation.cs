// Stand-in for System.Windows.Media.Animation of Silverlight for Windows Phone: only the Storyboard type the
// C1 selectors name (in helpers nothing calls). (The XAML loader skips storyboards: they are look-only.)
namespace System.Windows.Media.Animation
{
    public sealed class Storyboard : DependencyObject { }
}
