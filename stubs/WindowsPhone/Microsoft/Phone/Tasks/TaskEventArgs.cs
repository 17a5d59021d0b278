// Stand-in for Microsoft.Phone.Tasks.TaskEventArgs of Windows Phone 8: what a chooser returns.
using System;

namespace Microsoft.Phone.Tasks
{
    public class TaskEventArgs : EventArgs
    {
        public TaskEventArgs() { }
        public TaskEventArgs(TaskResult taskResult) { TaskResult = taskResult; }

        public TaskResult TaskResult { get; set; }
        public Exception Error { get; internal set; }
    }
}
