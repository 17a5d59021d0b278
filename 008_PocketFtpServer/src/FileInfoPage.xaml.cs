/*
 * Shows a file's name, its size and its Hidden, System and ReadOnly attributes from
 * StaticDB.editItem, plus EXIF details for images, and saves attribute changes through the file's
 * provider. The first OnNavigatedTo calls loadData, which fills the fields and then starts
 * getAdditionalInfo. That method runs asynchronously, so the EXIF list can appear after loading
 * returns. When the item has no file-system attributes, the attribute panel and the save bar are
 * hidden, so saveClick is reachable only for items that support them.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Microsoft.Phone.Controls;
using PocketFtpServer.Classes;
using Windows.Storage;
using System.IO;
using WPTcpConnections.FileSystemProviders;
using ExifLib;
using PocketFtpServer.Resources;
namespace PocketFtpServer
{
    public partial class FileInfoPage : PhoneApplicationPage
    {
        private bool _IsLoaded = false;
        /// <summary>
        /// Rows for the EXIF list; getAdditionalInfo rebuilds it and binds it to additionalinfoList
        /// once it finishes.
        /// </summary>
        List<InfoItem> addInfoList = null;
        public FileInfoPage()
        {
            InitializeComponent();
            translateMenu();
        }

        /// <summary>
        /// The application bar's text from the app's resources: save.
        /// </summary>
        private void translateMenu()
        {
            (ApplicationBar.Buttons[0] as Microsoft.Phone.Shell.ApplicationBarIconButton).Text = AppResources.txt_ab_save;
        }

        protected override void OnNavigatedTo(System.Windows.Navigation.NavigationEventArgs e)
        {

            RotateLogo.Begin();
            // Loads once per page instance, so coming back to the page keeps the check boxes as
            // the user left them.
            if (!_IsLoaded)
            {
                _IsLoaded = true;
                loadData();
            }
            base.OnNavigatedTo(e);
        }

        private void loadData()
        {
            txtFileName.Text = StaticDB.editItem.Name;
            // Formatted with group separators, e.g. 1234567 becomes "1,234,567 b" in a culture
            // that uses commas.
            txtFileSize.Text = StaticDB.editItem.Size.ToString("#,# b");
            if (StaticDB.editItem.fsItem.HasFileSystemAttributes)
            {
                cbHidden.IsChecked = StaticDB.editItem.fsItem.Attributes.HasFlag(FileAttributes.Hidden);
                cbSystem.IsChecked = StaticDB.editItem.fsItem.Attributes.HasFlag(FileAttributes.System);
                cbReadonly.IsChecked = StaticDB.editItem.fsItem.Attributes.HasFlag(FileAttributes.ReadOnly);
            }
            else //not supported
            {
                // Hiding the application bar removes the save button, since this item has no
                // attributes to write.
                AttributesPanel.Visibility = Visibility.Collapsed;
                ApplicationBar.IsVisible = false;
            }
            getAdditionalInfo();
        }

        /// <summary>
        /// Builds key/value rows from EXIF tags. Only images on the MultiStorageProvder or
        /// WindowsProvider providers are read; any other item gets an empty list. Each tag is added
        /// only when GetTagValue finds it, so the list holds only the tags that are present.
        /// </summary>
        private async void getAdditionalInfo()
        {

            addInfoList = new List<InfoItem>();
            var fi = StaticDB.editItem.fsItem;
            if ((fi.Owner.TypeID == AllProviders.MultiStorageProvder || fi.Owner.TypeID == AllProviders.WindowsProvider) && StaticDB.editItem.FileType == FileTypes.ftImage)
                try
                {
                    using (Stream stream = await fi.Owner.OpenRead(fi))
                    {
                        InfoItem info = null;

                        // If EXIF parsing throws, reading stops, but the rows added so far stay
                        // and are still shown.
                        try //open exif data
                        {
                            ExifReader reader = new ExifReader(stream);
                            DateTime datePictureTaken = DateTime.MinValue;
                            // A header row with an empty value that precedes the EXIF rows; "GPS
                            // data" below does the same for the GPS rows.
                            addInfoList.Add(new InfoItem("Exif data",""));
                            if (reader.GetTagValue<DateTime>(ExifTags.DateTimeDigitized, out datePictureTaken))
                            {
                                info = new InfoItem();
                                info.Key = AppResources.txt_Date;
                                info.Value = datePictureTaken.ToString();
                                this.addInfoList.Add(info);
                            }

                            string text = "";
                            double number;
                            ushort shortNumber;
                            uint pixels = 0;
                            if (reader.GetTagValue<uint>(ExifTags.PixelXDimension, out pixels))
                            {
                                this.addInfoList.Add(new InfoItem("Width",pixels.ToString()+" pixels"));
                            }
                            if (reader.GetTagValue<uint>(ExifTags.PixelYDimension, out pixels))
                            {
                                this.addInfoList.Add(new InfoItem("Height", pixels.ToString() + " pixels"));
                            }

                            if (reader.GetTagValue<double>(ExifTags.XResolution, out number))
                            {
                                this.addInfoList.Add(new InfoItem("Horizontal Resolution", number.ToString()+" dpi"));
                            }
                            if (reader.GetTagValue<double>(ExifTags.YResolution, out number))
                            {
                                this.addInfoList.Add(new InfoItem("Vertical Resolution", number.ToString()+" dpi"));
                            }
                            if (reader.GetTagValue<string>(ExifTags.Make, out text))
                            {
                                this.addInfoList.Add(new InfoItem("Camera maker", text));
                            }
                            if (reader.GetTagValue<string>(ExifTags.Model, out text))
                            {
                                this.addInfoList.Add(new InfoItem("Camera", text));
                            }
                            if (reader.GetTagValue<string>(ExifTags.Software, out text))
                            {
                                this.addInfoList.Add(new InfoItem("Software ", text));
                            }
                            if (reader.GetTagValue<double>(ExifTags.FNumber, out number))
                            {
                                this.addInfoList.Add(new InfoItem("F-stop", number.ToString()));
                            }

                            if (reader.GetTagValue<double>(ExifTags.ExposureTime, out number))
                            {
                                this.addInfoList.Add(new InfoItem("Exposure Time", number.ToString("N4") + " s"));
                            }
                            if (reader.GetTagValue<ushort>(ExifTags.ISOSpeedRatings, out shortNumber))
                            {
                                this.addInfoList.Add(new InfoItem("ISO Speed", shortNumber.ToString()));
                            }
                            if (reader.GetTagValue<double>(ExifTags.ExposureBiasValue, out number))
                            {
                                this.addInfoList.Add(new InfoItem("Exposure Bias", number.ToString("N4")));
                            }

                            if (reader.GetTagValue<double>(ExifTags.ApertureValue, out number))
                            {
                                this.addInfoList.Add(new InfoItem("Aperture", number.ToString("N4")));
                            }
                            if (reader.GetTagValue<ushort>(ExifTags.Flash, out shortNumber))
                            {
                                // Only bit 0 of the Flash tag is tested, which tells whether the
                                // flash fired; the other bits are ignored.
                                this.addInfoList.Add(new InfoItem("Flash", (shortNumber & 0x01) == 0x01 ? "Fired" : "Not Fired"));
                            }
                            if (reader.GetTagValue<double>(ExifTags.DigitalZoomRatio, out number))
                            {
                                this.addInfoList.Add(new InfoItem("Digital Zoom Ratio", number.ToString()));
                            }

                            if (reader.GetTagValue<ushort>(ExifTags.ResolutionUnit, out shortNumber))
                            {
                                this.addInfoList.Add(new InfoItem("Resolution Unit ", shortNumber.ToString()));
                            }
                            double[] gpsinfo = new double[3];
                            addInfoList.Add(new InfoItem("GPS data",""));

                            // Latitude and longitude come as three numbers, shown joined with ";
                            // ", e.g. "48; 51; 30.5".
                            if (reader.GetTagValue<double[]>(ExifTags.GPSLatitude, out gpsinfo))
                            {
                                this.addInfoList.Add(new InfoItem("GPS Latitude", string.Format("{0}; {1}; {2}", gpsinfo[0],gpsinfo[1],gpsinfo[2])));
                            }
                            if (reader.GetTagValue<double[]>(ExifTags.GPSLongitude, out gpsinfo))
                            {
                                this.addInfoList.Add(new InfoItem("GPS Longitude", string.Format("{0}; {1}; {2}", gpsinfo[0], gpsinfo[1], gpsinfo[2])));
                            }
                            if (reader.GetTagValue<double>(ExifTags.GPSAltitude, out number))
                            {
                                this.addInfoList.Add(new InfoItem("GPS Altitude", number.ToString()));
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            // Assigned after every read, including when nothing was read, so the list control is
            // bound to an empty list instead of being left unset.
            this.additionalinfoList.ItemsSource = this.addInfoList;
        }


        /// <summary>
        /// Each check box sets or clears one flag and keeps the others, e.g. Archive|Hidden with
        /// Hidden unchecked becomes Archive.
        /// </summary>
        private void saveClick(object sender, EventArgs e)
        {

            var saved = false;
            if (cbHidden.IsChecked.Value)
            {
                StaticDB.editItem.fsItem.Attributes = StaticDB.editItem.fsItem.Attributes | FileAttributes.Hidden;
            }
            else
            {
                StaticDB.editItem.fsItem.Attributes = StaticDB.editItem.fsItem.Attributes & (~FileAttributes.Hidden);
            }

            if (cbReadonly.IsChecked.Value)
            {
                StaticDB.editItem.fsItem.Attributes = StaticDB.editItem.fsItem.Attributes | FileAttributes.ReadOnly;
            }
            else
            {
                StaticDB.editItem.fsItem.Attributes = StaticDB.editItem.fsItem.Attributes & (~FileAttributes.ReadOnly);
            }

            if (cbSystem.IsChecked.Value)
            {
                StaticDB.editItem.fsItem.Attributes = StaticDB.editItem.fsItem.Attributes | FileAttributes.System;
            }
            else
            {
                StaticDB.editItem.fsItem.Attributes = StaticDB.editItem.fsItem.Attributes & (~FileAttributes.System);
            }
            // The provider reports whether it wrote the attributes; fsItem.Attributes already
            // holds the new flags in memory either way.
            saved = StaticDB.editItem.fsItem.Owner.UpdateFileAttributes(StaticDB.editItem.fsItem);

            // On failure the page stays open with the user's choices intact; on success it
            // navigates back.
            if (!saved)
            {
                MessageBox.Show(AppResources.txt_UnableToSaveChanges);
                return;
            }
            else

            NavigationService.GoBack();
        }


    }
}
