// Stand-in for System.Windows.Media.Animation.DoubleAnimation, Duration and the storyboard's children and
// targets of Silverlight for Windows Phone: no time passes, so a storyboard's Begin sets each animated
// property to its end value (To) at once.
using System.Collections.Generic;
using System.Linq;

namespace System.Windows
{
    public struct Duration
    {
        public Duration(TimeSpan timeSpan) { TimeSpan = timeSpan; }

        public TimeSpan TimeSpan { get; }
    }
}

namespace System.Windows.Media.Animation
{
    public sealed class DoubleAnimation : Timeline
    {
        public double? From { get; set; }
        public double? To { get; set; }
        public Duration Duration { get; set; }

        internal DependencyObject Target { get; set; }
        internal PropertyPath TargetProperty { get; set; }
    }

    public sealed partial class Storyboard
    {
        public Duration Duration { get; set; }
        public List<Timeline> Children { get; } = new List<Timeline>();

        public static void SetTarget(Timeline timeline, DependencyObject target) { ((DoubleAnimation)timeline).Target = target; }

        public static void SetTargetProperty(Timeline timeline, PropertyPath path) { ((DoubleAnimation)timeline).TargetProperty = path; }

        /// <summary>Each animation's target property (a simple "(Name)" or "Name" path) takes the end value.</summary>
        void Fill()
        {
            foreach (var animation in Children.OfType<DoubleAnimation>().Where(a => a.Target != null && a.TargetProperty != null && a.To != null))
                animation.Target.GetType().GetProperty(animation.TargetProperty.Path.Trim('(', ')'))?.SetValue(animation.Target, animation.To.Value);
        }
    }
}
