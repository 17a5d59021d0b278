/*
 * Drives the app through a scripted phone device over a fresh temporary phone drive and a local
 * cloud server, covering the settings, passcode, accounts, help, about and trial pages. The
 * constructor builds the drive folders, points the environment variables at them and at the cloud
 * server, and wipes local settings and accounts, so every test starts as a new user; Dispose
 * undoes all of this. A test calls Start first, then drives the app with Run, Open and Keypad,
 * each of which returns the page text that the assertions search. Restart quits and starts again
 * so that saved state can be checked, and RunUntil polls for results that arrive over the network.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.IsolatedStorage;
using System.Linq;
using CloudServices;
using PhoneDevice;
using PocketFtpServer.Classes;
using Windows.Storage;
using Xunit;

namespace PocketFtpServer.Tests
{
    /// <summary>
    /// The app's settings, passcode, accounts, help, about and trial pages, used on the device as a new user
    /// (no saved settings, no accounts) uses them, over a phone drive and cloud services the test makes.
    /// </summary>
    public class AppPagesTests : IDisposable
    {
        /// <summary>
        /// A unique temp root per test instance, so repeated or parallel runs never share drives or
        /// cloud folders; Dispose deletes it recursively.
        /// </summary>
        readonly string _phone = Path.Combine(Path.GetTempPath(), "phone" + Guid.NewGuid().ToString("N"));
        readonly CloudServer _cloud;
        /// <summary>
        /// Null until Start runs; each Start disposes the previous device before making a new one,
        /// so only one app instance is alive at a time.
        /// </summary>
        Device _device;

        public AppPagesTests()
        {
            // Only drive C's Public Pictures folder is created; the drive D path is set but left
            // absent.
            Directory.CreateDirectory(Path.Combine(_phone, "c", "Data", "Users", "Public", "Pictures"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_C", Path.Combine(_phone, "c"));
            Environment.SetEnvironmentVariable("PHONE_DRIVE_D", Path.Combine(_phone, "d"));
            _cloud = new CloudServer(Path.Combine(_phone, "cloud"));
            _cloud.Start();
            // Set after the server has started, so every client created later in the test points
            // at its address.
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", _cloud.BaseUrl);
            // Cleared on construction as well as on disposal, so a test never sees settings or
            // accounts left by a run that did not reach Dispose.
            ClearLocalFolder();
        }

        public void Dispose()
        {
            // Null-conditional because a test can fail before Start has made a device.
            _device?.Dispose();
            _cloud.Stop();
            Environment.SetEnvironmentVariable("CLOUD_SERVICES_URL", null);
            ClearLocalFolder();
            Directory.Delete(_phone, true);
        }

        /// <summary>No settings, no accounts (allproviders.cfg and each account's .cfg), no HTTP cache.</summary>
        internal static void ClearLocalFolder()
        {
            // Clear changes the in-memory dictionary, and Save then persists the empty state, so
            // the next app start reads no settings.
            IsolatedStorageSettings.ApplicationSettings.Clear();
            IsolatedStorageSettings.ApplicationSettings.Save();
            string local = ApplicationData.Current.LocalFolder.Path;
            // Removes every .cfg at the top of the local folder, not only the account files;
            // subfolders are not searched.
            foreach (var cfg in Directory.GetFiles(local, "*.cfg"))
                File.Delete(cfg);
            if (Directory.Exists(Path.Combine(local, "httpCache")))
                Directory.Delete(Path.Combine(local, "httpCache"), true);
        }

        /// <summary>Starts the app on a new device, as the phone does (Phone.Start).</summary>
        string Start()
        {
            _device?.Dispose();
            _device = new Device("PocketFtpServer");
            return Phone.Start(_device);
        }

        /// <summary>Closes the app and starts it again.</summary>
        string Restart()
        {
            // Asserts that the quit really closed the app before starting again, so a Restart that
            // fails to close stops the test here.
            Assert.Contains("the app closed", _device.Run("quit"));
            return Start();
        }

        string Run(string line) => _device.Run(line);

        /// <summary>Runs the line, then waits (at most a minute) until the page shows the text: sign-ins go over the network.</summary>
        string RunUntil(string line, string text)
        {
            var page = Run(line);
            // Polls with 0.2-second device waits until the text appears or a minute has passed; on
            // timeout it returns the last page without failing and leaves the assertion to the
            // caller.
            for (var end = DateTime.UtcNow.AddMinutes(1); !page.Contains(text) && DateTime.UtcNow < end;)
                page = Run("wait 0.2");
            return page;
        }

        string Open(string tile)
        {
            // Opens the main menu from the app bar first, so the tile list can be tapped.
            Run("menu menu");
            return Run($"tap lstMainMenu \"{tile}\"");
        }

        string Keypad(string digits)
        {
            // Each digit is a separate tap and only the page after the last tap is returned; an
            // empty digit string returns null.
            string page = null;
            foreach (char d in digits)
                page = Run("tap " + d);
            return page;
        }

        /// <summary>
        /// Seeds a 2,048,000-byte cache file, which the page reports as 2.00 Mb, plus an empty .cfg
        /// and a one-byte .cfg; clearing the cache removes the cache folder and the empty .cfg but
        /// keeps the non-empty one.
        /// </summary>
        [Fact]
        public void SettingsSurviveARestartAndTheCacheIsCleared()
        {
            string local = ApplicationData.Current.LocalFolder.Path;
            Directory.CreateDirectory(Path.Combine(local, "httpCache", "yandex-a"));
            File.WriteAllBytes(Path.Combine(local, "httpCache", "yandex-a", "data.db"), new byte[2048000]);
            File.WriteAllBytes(Path.Combine(local, "empty.cfg"), new byte[0]);
            File.WriteAllBytes(Path.Combine(local, "kept.cfg"), new byte[] { 1 });
            Start();

            var page = Open("settings");
            Assert.Contains("Cache size 2.00 Mb", page);
            page = Run("tap \"Clear cache\"");
            Assert.Contains("Cache size 0.00 Mb", page);
            Assert.False(Directory.Exists(Path.Combine(local, "httpCache")));
            Assert.False(File.Exists(Path.Combine(local, "empty.cfg")));
            Assert.True(File.Exists(Path.Combine(local, "kept.cfg")));

            // Turns on the SD card switch, picks the Gmail preset from the presets menu (which
            // fills in the server, SSL and port), then types the user name and start time; saving
            // returns to the file list.
            Run("tap tsbFTPSDCard");
            Run("tap Presets");
            Run("tap contextMenu Gmail");
            Run("type smtpUsername me@example.com");
            Run("type startTime 02:30");
            Assert.Contains("lstFiles:", Run("menu save"));

            // After the restart every saved value must come back, including the preset's fields
            // and the default stop time that the test never touched.
            Restart();
            page = Open("settings");
            Assert.Contains("Show SD card [x]", page);
            Assert.Contains("SMTP server [smtp.gmail.com] Use SSL [x]  Port [465] User name [me@example.com]", page);
            Assert.Contains("Start time 02:30 Stop time 07:00", page);
        }

        [Fact]
        public void APasscodeSetIsAskedOnTheNextStartAndOnComingBackAndAWrongOneIsRefused()
        {
            Start();
            Open("settings");
            // Turning protection on asks for the passcode twice, and the box shows as checked only
            // after the repeat matches.
            Assert.Contains("txtEnterPass: Password", Run("tap lbsUsePassProtect"));
            Assert.Contains("txtEnterPass: Repeat the password", Keypad("1234"));
            Assert.Contains("Protect with password [x]", Keypad("1234"));
            // Also asks for the passcode when the app comes back from the background, which the
            // switch step below checks.
            Run("tap lbsAskForPassWhenActivating");
            Run("menu save");

            // On start the passcode page comes before anything else, with no app bar, and a wrong
            // code leaves the page asking again.
            var page = Restart();
            Assert.Contains("txtEnterPass: Password", page);
            Assert.DoesNotContain("app bar:", page);
            page = Keypad("1111");
            Assert.Contains("txtEnterPass: Password", page);
            page = Keypad("1234");
            Assert.DoesNotContain("txtEnterPass", page);
            Assert.Contains("app bar: [root] [sort] [refresh] [select] [new] [menu]", page);
            Assert.Contains("txtEnterPass: Password", Run("switch"));
            Assert.DoesNotContain("txtEnterPass", Keypad("1234"));

            // Turning protection off takes the passcode.
            Open("settings");
            // Unchecking protection asks for the current passcode once; after saving, the next
            // start shows no passcode page.
            Run("tap lbsUsePassProtect");
            Assert.Contains("Protect with password [ ]", Keypad("1234"));
            Run("menu save");
            Assert.DoesNotContain("txtEnterPass", Restart());
        }

        [Fact]
        public void ThreeWrongPasscodesCloseTheApp()
        {
            // Writes the protection keys straight into settings before Start, bypassing the
            // settings page, so these key names must match the ones the app reads.
            var settings = IsolatedStorageSettings.ApplicationSettings;
            settings["IsPasProtected"] = true;
            settings["AppPassword"] = "1234";
            settings.Save();
            Start();
            // Two wrong codes leave the app running; the third one closes it.
            Keypad("1111");
            Keypad("2222");
            Assert.Contains("the app closed", Keypad("3333"));
        }

        [Fact]
        public void EachAccountAddedThroughItsSignInListsItsFilesStaysAfterARestartAndGoesWhenRemoved()
        {
            // Each tuple holds the add-storage tile, the service's cloud folder name, and the
            // account name that the root list shows after adding.
            var services = new[] { ("SkyDrive", "skydrive", "SkyDrive (My SkyDrive)"), ("Box", "box", "Box (My Box)"),
                ("Yandex.Disk", "yandex", "Yandex.disk (My Yandex.Disk)"), ("Dropbox", "dropbox", "Dropbox (My Dropbox)"),
                ("Google Drive", "gdrive", "GDrive (My Google Drive)"), ("Copy", "copy", "Copy.com (Work)") };
            foreach (var (_, service, _) in services)
            {
                // Every service's account folder gets a Docs folder and a text file named after
                // the service, so each listing after the restart reads .., Docs, then that file.
                Directory.CreateDirectory(Path.Combine(_phone, "cloud", service, "user", "Docs"));
                File.WriteAllText(Path.Combine(_phone, "cloud", service, "user", service + ".txt"), service);
            }
            // Dropbox lists a picture with its thumbnail, Google Drive with its thumbnail's address.
            File.WriteAllBytes(Path.Combine(_phone, "cloud", "dropbox", "user", "z.jpg"), MediaPagesTests.Jpeg(16, 8));
            File.WriteAllBytes(Path.Combine(_phone, "cloud", "gdrive", "user", "z.jpg"), MediaPagesTests.Jpeg(16, 8));
            Start();

            foreach (var (tile, service, name) in services)
            {
                var page = Open("add storage");
                // The name box offers the service's name; Copy's is empty and takes one.
                page = Run($"tap \"{tile}\"");
                // Copy's sign-in first shows a message box; after ok, the empty name box is given
                // Work.
                if (service == "copy")
                {
                    Assert.Contains("popup messageBox", Run("answer ok"));
                    Run("type [] Work");
                }
                // Waits for the account name to appear, because the sign-in goes over the network.
                page = RunUntil("answer ok", name);
                Assert.Contains(name, Phone.Items(page, "lstFiles"));
            }

            Restart();
            foreach (var (_, service, name) in services)
            {
                // After the restart each account signs in again from its saved .cfg; the first
                // three items must be .., Docs and the text file, in that order.
                var page = RunUntil($"select lstFiles \"{name}\"", service + ".txt");
                Assert.Equal(new[] { "..", "Docs", service + ".txt" }, Phone.Items(page, "lstFiles").Take(3));
                if (service == "dropbox")
                    Assert.Equal("z.jpg | image 16x8", Phone.Items(RunUntil("wait 0", "image 16x8"), "lstFiles").Last());
                if (service == "gdrive")
                    Assert.Matches(@"^z\.jpg \| image http://127\.0\.0\.1:\d+/lh3\.googleusercontent\.com/", Phone.Items(RunUntil("wait 0", "image http"), "lstFiles").Last());
                Run("back");
            }

            // The item menu renames an account and removes one; removing is behind the trial gate, which the test
            // clears (the store stand-in answers trial).
            Run("hold lstFiles \"Box (My Box)\"");
            Run("tap rename");
            Run("type \"[My Box]\" Office");
            Run("answer ok");
            // _isTrial is static and shared by every test, so finally sets it back and later tests
            // still run as a trial.
            TrialHelper._isTrial = false;
            try
            {
                Run("hold lstFiles \"Dropbox (My Dropbox)\"");
                Run("tap delete");
                // Confirms with the app's own resource text for yes, so the answer matches
                // whatever culture the resources load.
                Run("answer " + PocketFtpServer.Resources.AppResources.txt_yes);
            }
            finally
            {
                TrialHelper._isTrial = true;
            }
            // A refresh drops the removed account at once; after the restart the rename has
            // persisted and the old Box and Dropbox names are gone.
            Assert.DoesNotContain("Dropbox (My Dropbox)", Phone.Items(Run("menu refresh"), "lstFiles"));
            var root = Phone.Items(Restart(), "lstFiles");
            Assert.DoesNotContain("Dropbox (My Dropbox)", root);
            Assert.DoesNotContain("Box (My Box)", root);
            Assert.Contains("Box (Office)", root);
            Assert.Contains("Copy.com (Work)", root);
        }

        [Fact]
        public void HelpPageMatchesThePhonesCulture()
        {
            // DefaultThreadCurrentUICulture is process-wide, so finally restores it and other
            // tests keep their culture.
            var culture = CultureInfo.DefaultThreadCurrentUICulture;
            CultureInfo.DefaultThreadCurrentUICulture = new CultureInfo("ru-RU");
            try
            {
                Start();
                // The page header names the Russian help page, which shows that the culture
                // chooses the help file.
                Assert.StartsWith("== HelpForm_ru_ru (/Helps/HelpForm.ru-ru.xaml) ==", Open("Help"));
            }
            finally
            {
                CultureInfo.DefaultThreadCurrentUICulture = culture;
            }
        }

        [Fact]
        public void AboutShowsTheVersionAndTheTrialsBuyButtonAndAGatedActionShowsTheTrialMessage()
        {
            Start();
            var page = Open("about");
            // The expected version is read from the App assembly, so the page must show exactly
            // that assembly's version.
            Assert.Contains("txtVersion: Version " + typeof(App).Assembly.GetName().Version, page);
            // Store, review and e-mail taps show up as task lines starting with "!" instead of
            // leaving the app.
            Assert.Contains("! marketplace detail task", Run("tap btnBuy"));
            Assert.Contains("! marketplace review task", Run("tap \"Rate and review\""));
            Assert.Contains("! e-mail compose task: to wpsupport@publisher.example", Run("tap wpsupport@publisher.example"));

            // A gated action of the main page shows the trial message while the app is a trial; its yes opens the
            // store page.
            Run("back");
            // Deleting Local Storage is gated by the trial, which is left at its default here, so
            // the trial message appears and yes opens the store page.
            Run("hold lstFiles \"Local Storage\"");
            page = Run("tap delete");
            Assert.Contains("This feature is not available in the trial version", page);
            Assert.Contains("! marketplace detail task", Run("answer yes"));
        }
    }
}
