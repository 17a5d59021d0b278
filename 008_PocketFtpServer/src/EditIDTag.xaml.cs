/*
 * Edits the ID3 tags of one or more MP3 files listed in StaticDB.editItems. On first navigation
 * the page fills its form from the first file's tag, using the same handler as the fill-from-file
 * picker. Saving walks every file, opens it read-write and writes only the fields whose check box
 * is ticked, as an ID3 2.3 tag. Static EDITSTATE and EDITRESULT, reset by each new page, let the
 * caller see whether the user left the page and whether the save succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using System.Windows.Navigation;
using PocketFtpServer.Classes;
using Windows.Storage;
using System.Windows.Controls.Primitives;
using WPTcpConnections.FileSystemProviders;
using PocketFtpServer.Classes.Controls;
using PocketFtpServer.Resources;
using Id3;
using System.Collections.ObjectModel;
using PocketFtpServer.Classes.WindowsAudio;

namespace PocketFtpServer
{
    public partial class EditIDTag : PhoneApplicationPage
    {
        private bool _isLoaded=false;
        /// <summary>
        /// Defaults to false; LoadID3TagInformation sets it to true when more than one file is
        /// being edited.
        /// </summary>
        public static readonly DependencyProperty IsMultiEditProperty = DependencyProperty.Register("IsMultiEdit", typeof(Boolean), typeof(EditIDTag), new PropertyMetadata(false));
        public bool IsMultiEdit
        {
            get
            {
                return (Boolean)GetValue(IsMultiEditProperty);
            }
            set
            {
                SetValue(IsMultiEditProperty, value);
            }
        }

        private ID3Genres Genres = new ID3Genres();

        /// <summary>
        /// The tags being edited, when a caller hands them over instead of StaticDB.editItems.
        /// </summary>
        public static ObservableCollection<ID3TagItemEditor> ListId3;
        public static object ID3Tag;
        public static int EDITSTATE; // 1 once the page is left
        public static int EDITRESULT; // 2 once the tags were saved

        public EditIDTag()
        {
            InitializeComponent();
            // Cleared for each new page instance so that a value left by an earlier edit session
            // is not read as this session's outcome.
            EDITSTATE = 0;
            EDITRESULT = 0;
            TranslateMenu();
            this.IsMultiEdit = false;
        }
       

        protected override void OnNavigatedTo(NavigationEventArgs e)
        {
            
            RotateLogo.Begin();
            // OnNavigatedTo also runs when the user returns to this page instance, and this guard
            // keeps the load from overwriting edits already typed into the form.
            if (!_isLoaded)
            {
                _isLoaded = true;
                this.lstGenres.ItemsSource = Genres.AllGenres;
                LoadID3TagInformation();
            }

            base.OnNavigatedTo(e);
        }

        protected override void OnNavigatedFrom(NavigationEventArgs e)
        {
            // Only a back navigation counts as leaving; saveClick's GoBack also ends up here, so
            // after a save EDITSTATE is 1 and EDITRESULT is 2.
            if (e.NavigationMode == NavigationMode.Back)
                EDITSTATE = 1;
            base.OnNavigatedFrom(e);
        }
        private Id3.Id3Tag tag = null;

        /// <summary>
        /// The application bar's texts from the app's resources: save; fill from file.
        /// </summary>
        private void TranslateMenu()
        {
            (ApplicationBar.Buttons[0] as Microsoft.Phone.Shell.ApplicationBarIconButton).Text = AppResources.txt_ab_save;
            (ApplicationBar.MenuItems[0] as Microsoft.Phone.Shell.ApplicationBarMenuItem).Text = AppResources.txt_ab_fillfromfile;
        }

        /// <summary>
        /// Shows the files being edited and fills the form from the first one's tag. With several files the
        /// title is left unchecked, so saving keeps each file's own title.
        /// </summary>
        private void LoadID3TagInformation()
        {
            if (StaticDB.editItems == null || StaticDB.editItems.Count == 0)
                return;
            // With exactly one file the form behaves as a single-file editor; the file names shown
            // are the same list joined with ", ".
            IsMultiEdit = StaticDB.editItems.Count > 1;
            txtFileName.Text = string.Join(", ", StaticDB.editItems.Select(x => x.Name));
            menu_MenuSelected(this, new SelectedFileEventArgs(StaticDB.editItems[0]));
            if (IsMultiEdit)
                cbTitle.IsChecked = false;
        }

        /// <summary>
        /// Puts a ';' after each entry, e.g. ["A", "B"] gives "A;B;"; saveClick splits on ';' and
        /// drops empty entries, so the trailing separator reads back as the same two names. A null
        /// or empty list gives "".
        /// </summary>
        private String clearList(IList<string> list)
        {
            if (list == null || list.Count == 0)
                return "";

            String res = "";

            foreach (var s in list)
            {
                res += s + ";";
            }
            return res;
        }
        /// <summary>
        /// Turns stored genre text into a genre Value. NUL and parentheses are removed, so "(17)"
        /// becomes "17"; non-numeric text is matched by name ignoring case and replaced by that
        /// genre's Value, or by "-1" (the custom entry) when no name matches. An empty result stays
        /// empty. The caller passes "" instead of null.
        /// </summary>
        private String clearGenre(String text)
        {
            var res = text.Replace("\0", "").Replace("(", "").Replace(")", "");
            var val = 0;
            if (res != "")
            {
                if (!int.TryParse(res, out val)) //no value, maybe string
                {
                    var found = Genres.AllGenres.Where(x => x.Name.ToUpper() == res.ToUpper()).FirstOrDefault();
                    if (found != null)
                    {
                        res = found.Value;
                    }
                    else
                        res = "-1";
                }

            }
            return res;
        }

        private String clearString(String text)
        {
            // Tag text can contain NUL characters, which this keeps out of the text boxes.
            return text.Replace("\0", "");
        }

        private void saveClick(object sender, EventArgs e)
        {
            // Track number for the first file; each later file whose track is written gets the
            // next number, so "5" over three files gives 5, 6 and 7.
            int firstTrackNum = 0;
            int.TryParse(this.txtTrack.Text, out firstTrackNum);
            bool failed = false;

            foreach (var file in StaticDB.editItems)
            {
                try
                {
                    // FileMode.Open with no FileAccess argument opens the file read-write, which
                    // the ReadWrite Mp3Stream needs to write the tag back.
                    using (Stream stream = File.Open(file.fsItem.OSFullPath, FileMode.Open))
                    {

                        var mp3 = new Id3.Mp3Stream(stream, Mp3Permissions.ReadWrite);
                        // A 2.x tag is preferred and the 1.x tag is the fallback; a file with
                        // neither gets a fresh tag below.
                        var tag = mp3.GetTag(Id3.Id3TagFamily.Version2x);

                        if (tag == null)
                        {
                            tag = mp3.GetTag(Id3.Id3TagFamily.Version1x);
                        }

                        // A 2.2 tag is raised to 2.3 before fields are set, because WriteTag below
                        // always writes version 2.3.
                        if (tag != null && tag.MajorVersion == 2 && tag.MinorVersion == 2) //converting from 2.2 to 2.3
                            tag = tag.ConvertTo(2, 3);

                        if (tag == null)
                            tag = new Id3.Id3Tag();

                        int num = 0;
                        // Each field is written only when its check box is ticked; otherwise the
                        // file keeps its existing value.
                        if (cbTitle.IsChecked.Value)
                        {
                            tag.Title.Value = txtTitle.Text;
                        }
                        if (cbArtist.IsChecked.Value)
                        {
                            tag.Band.Value = txtArtist.Text;
                        }
                        if (cbContributors.IsChecked.Value)
                        {
                            // The contributor list is replaced, not merged, with the ';'-separated
                            // names from the form.
                            tag.Artists.Value.Clear();
                            var lst = txtContributors.Text.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var item in lst)
                            {
                                tag.Artists.Value.Add(item);
                            }
                        }
                        if (cbAlbum.IsChecked.Value)
                        {
                            tag.Album.Value = txtAlbum.Text;
                        }
                        if (cbYear.IsChecked.Value)
                        {
                            // A year that does not parse as an integer leaves the file's old year
                            // in place.
                            if (int.TryParse(txtYear.Text, out num))
                                tag.Year.Value = num;
                        }
                        if (cbGenres.IsChecked.Value && this.lstGenres.SelectedItem != null)
                        {
                            var selected = (this.lstGenres.SelectedItem as ID3GenreItem);
                            // The "-1" entry is a custom genre and is stored as typed. A listed
                            // genre is stored as its Value in parentheses, e.g. "17" becomes
                            // "(17)", which is the form clearGenre reads back.
                            if (selected.Value == "-1")
                            {
                                tag.Genre.Value = txtCustomGenre.Text;
                            }
                            else
                            {
                                tag.Genre.Value = "(" + selected.Value + ")";
                            }
                        }
                        if (cbTrack.IsChecked.Value)
                        {
                            // The text is parsed only to check that it is a number; the value
                            // written is the running firstTrackNum.
                            if (int.TryParse(txtTrack.Text, out num))
                            {
                                tag.Track.Value = firstTrackNum;
                                firstTrackNum += 1;
                            }
                        }
                        // Replace overwrites any tag already in the file with this 2.3 tag.
                        mp3.WriteTag(tag, 2, 3, WriteConflictAction.Replace);
                    }
                }
                catch
                {
                    // A failing file does not stop the loop, so the remaining files are still
                    // written.
                    failed = true;
                }
            }
            // A file that could not be opened or written keeps the page open, so the edits are
            // not lost without notice.
            if (failed)
            {
                MessageBox.Show(AppResources.txt_UnableToSaveChanges);
                return;
            }
            EDITRESULT = 2;
            NavigationService.GoBack();
        }

        private void lstGenres_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count == 0)
                return;

            var selItem = e.AddedItems[0] as ID3GenreItem;
            // The custom-genre box is shown only for the "-1" entry, matching saveClick, which
            // writes that box's text only in that case.
            if (selItem.Value != "-1") //not custom
            {
                this.txtCustomGenre.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
                this.txtCustomGenre.Visibility = System.Windows.Visibility.Visible;
        }

        private void fillFromFileClick(object sender, EventArgs e)
        {
            var menu = new PocketFtpServer.Classes.Controls.SelectFileFromList();
            // The picker lists the same files being edited; choosing one reloads the form from
            // that file's tag, replacing what was typed.
            menu.mainList.ItemsSource = StaticDB.editItems;
            menu.MenuSelected += new EventHandler<SelectedFileEventArgs>(menu_MenuSelected);
            menu.MenuClosed += new EventHandler(menu_MenuClosed);
            menu.ShowMenu();
        }

        void menu_MenuClosed(object sender, EventArgs e)
        {

        }

        void menu_MenuSelected(object sender, SelectedFileEventArgs e)
        {
            // Opened read-only because this path only reads the tag.
            using (Stream stream = File.Open(e.File.fsItem.OSFullPath, FileMode.Open, FileAccess.Read))
            {
                var mp3 = new Id3.Mp3Stream(stream, Mp3Permissions.Read);
                if (mp3.HasTags)
                {
                    tag = mp3.GetTag(Id3.Id3TagFamily.Version2x);
                    if (tag == null) //no tag found, get 1.x tag
                    {
                        tag = mp3.GetTag(Id3.Id3TagFamily.Version1x);
                    }

                    if (tag != null)
                    {
                        // A 1.x tag is converted to 2.3 so the fields below are read the same way
                        // for both versions.
                        if (tag.MajorVersion == 1) //convert to 2.3
                        {
                            tag = tag.ConvertTo(2, 3);
                        }
                        this.txtTrack.Text = clearString(tag.Track.Value.ToString());
                        this.txtTitle.Text = clearString(tag.Title.Value == null ? "" : tag.Title.Value);
                        this.txtArtist.Text = clearString(tag.Band.Value == null ? "" : tag.Band.Value);
                        this.txtContributors.Text = clearList(tag.Artists.Value);
                        this.txtAlbum.Text = clearString(tag.Album.Value == null ? "" : tag.Album.Value);
                        this.txtYear.Text = clearString(!tag.Year.Value.HasValue ? "" : tag.Year.Value.ToString());

                        var genre = clearGenre(tag.Genre.Value == null ? "" : tag.Genre.Value);

                        if (genre.Trim() == "")
                            genre = "0"; //mark as blues

                        // Finds the list entry whose Value matches; an unknown value falls back to
                        // the list's first entry.
                        var genreItem = Genres.AllGenres.Where(x => x.Value == genre).FirstOrDefault();

                        if (genreItem == null)
                            genreItem = Genres.AllGenres.FirstOrDefault();
                        // The raw genre text, e.g. "(17)" or a free name, goes into the custom
                        // box, which is visible only while the custom entry is selected.
                        this.txtCustomGenre.Text = tag.Genre.Value == null ? "" : tag.Genre.Value;
                        this.lstGenres.SelectedItem = genreItem;
                    }
                    else //got no tag
                    {
                        //empty every thing
                        tag = new Id3Tag();
                        tag = tag.ConvertTo(2, 3);
                    }

                }
                else
                { //no tag
                    tag = new Id3Tag();
                }
            }

        }
    }
}
