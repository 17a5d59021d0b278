// Stand-in for the mouse cursors of Silverlight's System.Windows.Input: a named value an element holds.
namespace System.Windows.Input
{
    public sealed class Cursor
    {
        internal Cursor(string name) { Name = name; }

        internal string Name { get; }

        public override string ToString() => Name;
    }

    public static class Cursors
    {
        public static Cursor Hand { get; } = new Cursor("Hand");
    }
}
