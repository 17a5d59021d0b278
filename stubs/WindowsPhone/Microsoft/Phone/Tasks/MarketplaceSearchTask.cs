// Stand-in for Microsoft.Phone.Tasks.MarketplaceSearchTask (Windows Phone 8): Show tells the device what the
// app asked the store to search for, which it prints.
namespace Microsoft.Phone.Tasks
{
    public sealed class MarketplaceSearchTask
    {
        public string SearchTerms { get; set; }

        public void Show() { WindowsPhone.PhoneState.Notify("marketplace search task " + SearchTerms); }
    }
}
