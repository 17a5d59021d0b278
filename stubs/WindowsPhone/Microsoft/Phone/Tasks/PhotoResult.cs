// Stand-in for Microsoft.Phone.Tasks.PhotoResult (Windows Phone 8): the picture a photo chooser returns.
using System.IO;

namespace Microsoft.Phone.Tasks
{
    public class PhotoResult : TaskEventArgs
    {
        public PhotoResult() { }

        public PhotoResult(TaskResult taskResult) : base(taskResult) { }

        public Stream ChosenPhoto { get; internal set; }

        public string OriginalFileName { get; internal set; }
    }
}
