namespace Microsoft.Phone.Controls
{
    /// <summary>
    /// Describes the element type, that is initially displayed.
    /// </summary>
    public enum DisplayedElementType
    {
        /// <summary>
        /// None of the elements is displayed.
        /// </summary>
        None,

        /// <summary>
        /// Header.
        /// </summary>
        Header,

        /// <summary>
        /// Item.
        /// </summary>
        Item,

        /// <summary>
        /// Footer.
        /// </summary>
        Footer
    }
}
