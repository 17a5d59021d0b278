using System;

namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// Evt args for items loaded event belonging to MyLongListSelector.
    /// </summary>
    public class ItemDisplayedEventArgs : System.EventArgs
    {
        /// <summary>
        /// Gets the item index.
        /// </summary>
        public int ItemIndex { get; private set; }

        /// <summary>
        /// Initializes a new instance of the ItemDisplayedEventArgs class.
        /// </summary>
        /// <param name="itemIndex">Item index.</param>
        public ItemDisplayedEventArgs(int itemIndex)
        {
            // The index is set only here and cannot be changed after construction.
            ItemIndex = itemIndex;
        }
    }
}
