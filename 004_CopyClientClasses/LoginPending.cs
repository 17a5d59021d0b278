using System.Threading.Tasks;
namespace CopyClient { public partial class CopyAsyncClient { Task<string> AuthorizeInBrowser(string url, string callback) { return Task.FromResult<string>(null); } } }
