// Stand-in for System.Windows.Navigation.UriMapperBase of Silverlight: the frame's UriMapper maps each address
// it is asked to navigate to before it looks up the page.
namespace System.Windows.Navigation
{
    public abstract class UriMapperBase
    {
        public abstract Uri MapUri(Uri uri);
    }
}
