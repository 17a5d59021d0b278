using System;
using Microsoft.Phone.Shell;

namespace PocketFtpServer
{
    public partial class InternalPreview
    {
        /// <summary>
        /// The application bar: previous and next page, the search bar and its next match as buttons;
        /// the previous match, closing the search bar, fit width and zoom in as menu items.
        /// </summary>
        private void TranslateMenu()
        {
            ApplicationBar bar = new ApplicationBar();
            AddIcon(bar, "previous", menuPrevClick);
            AddIcon(bar, "next", menuNextClick);
            AddIcon(bar, "search", (s, e) => startSearch(s, null));
            AddIcon(bar, "find next", (s, e) => searchNextClick(s, null));
            AddMenuItem(bar, "find previous", (s, e) => searchPrevClick(s, null));
            AddMenuItem(bar, "close search", (s, e) => searchCloseClick(s, null));
            AddMenuItem(bar, "fit width", menuFitClick);
            AddMenuItem(bar, "zoom in", menuUpClick);
            ApplicationBar = bar;
        }

        private static void AddIcon(ApplicationBar bar, string text, EventHandler click)
        {
            ApplicationBarIconButton button = new ApplicationBarIconButton(new Uri("/Assets/AppBar/" + text + ".png", UriKind.Relative)) { Text = text };
            button.Click += click;
            bar.Buttons.Add(button);
        }

        private static void AddMenuItem(ApplicationBar bar, string text, EventHandler click)
        {
            ApplicationBarMenuItem item = new ApplicationBarMenuItem(text);
            item.Click += click;
            bar.MenuItems.Add(item);
        }
    }
}
