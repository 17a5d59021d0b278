/*
 * Loads the genre table from the genres.txt application resource into AllGenres when an ID3Genres
 * is constructed. Each non-blank line holds a value and a name separated by '='.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace PocketFtpServer.Classes
{
    public class ID3Genres
    {
        public List<ID3GenreItem> AllGenres = new List<ID3GenreItem>();
        public ID3Genres()
        {
            fillGenres();
        }
        private void fillGenres()
        {
            using (StreamReader sr = new StreamReader(Application.GetResourceStream(new Uri("genres.txt", UriKind.Relative)).Stream))
            {
                string line = "";
                while ((line = sr.ReadLine()) != null)
                {
                    if (line.Trim() == "")
                    {
                        continue;
                    }
                    // Each non-blank line must contain '=' or parts[1] throws. For "17=Rock",
                    // Value is "17" and Name is "Rock", and any text after a second '=' is
                    // dropped.
                    var parts = line.Split('=');
                    AllGenres.Add(new ID3GenreItem()
                    {
                        Value = parts[0],
                        Name = parts[1]
                    });
                }
            }
        }
    }
    public class ID3GenreItem
    {
        public string Value { get; set; }
        public string Name { get; set; }
    }
}
