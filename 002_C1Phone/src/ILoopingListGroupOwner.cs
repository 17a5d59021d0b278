using System.Collections.Generic;

namespace C1.Phone
{
    /// <summary>
    /// A control whose <see cref="C1LoopingList"/> parts work as one group (the columns of a date or time selector).
    /// </summary>
    public interface ILoopingListGroupOwner
    {
        /// <summary>
        /// Gets the looping lists of the group.
        /// </summary>
        IList<C1LoopingList> Group { get; }
    }
}
