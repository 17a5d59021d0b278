// Stand-in for Microsoft.Phone.Tasks.TaskResult and TaskEventArgs (Windows Phone 8): how a chooser ended.
using System;

namespace Microsoft.Phone.Tasks
{
    public enum TaskResult { None, OK, Cancel }

    public class TaskEventArgs : EventArgs
    {
        public TaskEventArgs() { }

        public TaskEventArgs(TaskResult taskResult) { TaskResult = taskResult; }

        public TaskResult TaskResult { get; set; }
    }
}
