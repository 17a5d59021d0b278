// Stand-in for the manipulation events of Silverlight for Windows Phone (UIElement.ManipulationStarted,
// ManipulationDelta, ManipulationCompleted and their arguments): the device's flick and pinch raise them on
// the touched element, bubbling up to its parents until one is handled. No layout: TransformToVisual gives
// the element's own render transform.
using System.Windows.Input;
using System.Windows.Media;

namespace System.Windows.Input
{
    public sealed class ManipulationDelta
    {
        public Point Translation { get; internal set; }
        public Point Scale { get; internal set; } = new Point(1, 1);
    }

    public sealed class ManipulationVelocities
    {
        public Point LinearVelocity { get; internal set; }
    }

    public sealed class PinchContactPoints
    {
        public Point PrimaryContact { get; internal set; }
        public Point SecondaryContact { get; internal set; }
        public Point Center => new Point((PrimaryContact.X + SecondaryContact.X) / 2, (PrimaryContact.Y + SecondaryContact.Y) / 2);
    }

    public sealed class PinchManipulation
    {
        public PinchContactPoints Original { get; internal set; }
        public PinchContactPoints Current { get; internal set; }
        /// <summary>The distance of the contacts now over their distance at the start.</summary>
        public double CumulativeScale { get; internal set; } = 1;
    }

    public sealed class ManipulationStartedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class ManipulationDeltaEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public ManipulationDelta DeltaManipulation { get; internal set; }
        public ManipulationDelta CumulativeManipulation { get; internal set; }
        public PinchManipulation PinchManipulation { get; internal set; }
    }

    public sealed class ManipulationCompletedEventArgs : RoutedEventArgs
    {
        public bool Handled { get; set; }
        public bool IsInertial { get; internal set; }
        public ManipulationDelta TotalManipulation { get; internal set; }
        public ManipulationVelocities FinalVelocities { get; internal set; }
    }
}

namespace System.Windows
{
    public partial class UIElement
    {
        public event EventHandler<ManipulationStartedEventArgs> ManipulationStarted;
        public event EventHandler<ManipulationDeltaEventArgs> ManipulationDelta;
        public event EventHandler<ManipulationCompletedEventArgs> ManipulationCompleted;

        /// <summary>No layout: the element's render transform.</summary>
        public GeneralTransform TransformToVisual(UIElement visual)
        {
            return new MatrixTransform { Matrix = RenderTransform?.Value ?? Matrix.Identity };
        }

        /// <summary>One finger moved by dx pixels across the element and lifted (negative: to the left).</summary>
        internal void RaiseFlick(double dx)
        {
            var move = new ManipulationDelta { Translation = new Point(dx, 0) };
            RaiseManipulation(new ManipulationDeltaEventArgs { DeltaManipulation = move, CumulativeManipulation = move },
                new ManipulationCompletedEventArgs { TotalManipulation = move, FinalVelocities = new ManipulationVelocities() });
        }

        /// <summary>Two fingers on the element moved apart (scale above 1) or together, then lifted.</summary>
        internal void RaisePinch(double scale)
        {
            var original = new PinchContactPoints { PrimaryContact = new Point(0, 0), SecondaryContact = new Point(100, 0) };
            var current = new PinchContactPoints { PrimaryContact = new Point(50 - 50 * scale, 0), SecondaryContact = new Point(50 + 50 * scale, 0) };
            var move = new ManipulationDelta { Scale = new Point(scale, scale) };
            RaiseManipulation(new ManipulationDeltaEventArgs
            {
                DeltaManipulation = move,
                CumulativeManipulation = move,
                PinchManipulation = new PinchManipulation { Original = original, Current = current, CumulativeScale = scale }
            }, new ManipulationCompletedEventArgs { TotalManipulation = move, FinalVelocities = new ManipulationVelocities() });
        }

        void RaiseManipulation(ManipulationDeltaEventArgs delta, ManipulationCompletedEventArgs completed)
        {
            for (var e = this; e != null; e = e.ParentElement)
            {
                var a = new ManipulationStartedEventArgs { OriginalSource = this };
                e.ManipulationStarted?.Invoke(e, a);
                if (a.Handled) break;
            }
            delta.OriginalSource = this;
            for (var e = this; e != null && !delta.Handled; e = e.ParentElement)
                e.ManipulationDelta?.Invoke(e, delta);
            completed.OriginalSource = this;
            for (var e = this; e != null && !completed.Handled; e = e.ParentElement)
                e.ManipulationCompleted?.Invoke(e, completed);
        }
    }
}
