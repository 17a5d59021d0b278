// Stand-in for Microsoft.Phone.Tasks.TaskResult of Windows Phone 8: how a chooser ended.
namespace Microsoft.Phone.Tasks
{
    public enum TaskResult
    {
        None = 0,
        OK = 1,
        Cancel = 2
    }
}
