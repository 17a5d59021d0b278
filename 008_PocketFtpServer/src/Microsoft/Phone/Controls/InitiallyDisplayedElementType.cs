namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// Describes the element type and position, which will be displayed initially, when the ItemsSource is set.
    /// </summary>
    public enum InitiallyDisplayedElementType
    {
        /// <summary>
        /// First item.
        /// </summary>
        First,

        /// <summary>
        /// Last item.
        /// </summary>
        Last,

        /// <summary>
        /// Concrete item.
        /// </summary>
        Concrete
    }
}
