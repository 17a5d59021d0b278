// Stand-in for the store tasks of Microsoft.Phone.Tasks (Windows Phone 8): Show tells the device what the
// app asked for (the store's review and detail pages), which it prints.
namespace Microsoft.Phone.Tasks
{
    public sealed class MarketplaceReviewTask
    {
        public void Show() { WindowsPhone.PhoneState.Notify("marketplace review task"); }
    }

    public sealed class MarketplaceDetailTask
    {
        public string ContentIdentifier { get; set; }

        public void Show() { WindowsPhone.PhoneState.Notify("marketplace detail task" + (ContentIdentifier != null ? " " + ContentIdentifier : "")); }
    }
}
