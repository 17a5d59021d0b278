using System.Threading.Tasks;
namespace BoxClient { public partial class BoxAsyncClient { Task<string> AuthorizeInBrowser(string url, string callback) { return Task.FromResult<string>(null); } } }
