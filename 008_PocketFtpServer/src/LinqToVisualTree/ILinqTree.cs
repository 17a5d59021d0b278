using System.Collections.Generic;
using System.Windows;

namespace LinqToVisualTree
{
    /// <summary>
    /// Defines a tree node with children and a parent.
    /// </summary>
    /// <typeparam name="T">Item type.</typeparam>
    public interface ILinqTree<T>
    {
        /// <summary>
        /// Gets the children.
        /// </summary>
        /// <returns>Enumerable of children.</returns>
        IEnumerable<T> Children();

        /// <summary>
        /// Gets the parent.
        /// </summary>
        T Parent { get; }
    }
}
