using System;
using System.Windows.Navigation;

namespace PocketFtpServer
{
    /// <summary>
    /// Sends the addresses the phone opens the app with when it hands it a file to the page that saves it: a
    /// file of another app ("/FileTypeAssociation?fileToken=...") and a picture shared from the photos hub
    /// ("...?Action=ShareContent&amp;FileId=...").
    /// </summary>
    public class AssociationUriMapper : UriMapperBase
    {
        public override Uri MapUri(Uri uri)
        {
            string s = Uri.UnescapeDataString(uri.ToString());
            if (s.StartsWith("/FileTypeAssociation") && s.Contains("fileToken="))
                return new Uri("/SaveFile.xaml?fileToken=" + Value(s, "fileToken="), UriKind.Relative);
            if (s.Contains("Action=ShareContent") && s.Contains("FileId="))
                return new Uri("/SaveFile.xaml?FileId=" + Value(s, "FileId="), UriKind.Relative);
            return uri;
        }

        static string Value(string s, string key)
        {
            string v = s.Substring(s.IndexOf(key) + key.Length);
            return v.Contains("&") ? v.Substring(0, v.IndexOf('&')) : v;
        }
    }
}
