// Stand-in for Microsoft.Phone.Tasks.EmailResult of Windows Phone 8: the address an e-mail chooser returns.
namespace Microsoft.Phone.Tasks
{
    public class EmailResult : TaskEventArgs
    {
        public EmailResult() { }
        public EmailResult(TaskResult taskResult) : base(taskResult) { }

        public string Email { get; internal set; }
        public string DisplayName { get; internal set; }
    }
}
