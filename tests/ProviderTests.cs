// The provider created from its settings, as the host creates it, and asked as ASP.NET asks it.
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Hosting;
using EPiServer.Web.Hosting;
using Xunit;

namespace Tests
{
    public class ProviderTests
    {
        [Fact]
        public void StartsFromSettingsAndMapsPathsBelowTheCloudFolder()
        {
            // Every spelling, with or without a slash at either end, must give the same mapping,
            // so /Dropbox/docs/prices.csv becomes /Public/Site/docs/prices.csv.
            foreach (var cloudPath in new[] { "Public/Site", "/Public/Site", "Public/Site/", "/Public/Site/" })
            {
                var settings = Account.Settings();
                settings["cloudPath"] = cloudPath;
                var provider = Account.Start(settings);
                // The root comes from "~/Dropbox/" made absolute; outside a site the stub takes
                // "/" as the application path, giving "/Dropbox/".
                Assert.Equal("/Dropbox/", provider.VirtualPathRoot);
                Assert.Equal("/Public/Site/docs/prices.csv", provider.GetCloudPath("/Dropbox/docs/prices.csv"));
            }
        }

        [Theory]
        [InlineData("virtualPath", null)]
        [InlineData("customFileSummary", null)]
        [InlineData("cloudPath", null)]
        [InlineData("MetaDataRetries", null)]
        [InlineData("MetaDataRetries", "two")]
        [InlineData("APIKey", null)]
        [InlineData("APISecret", null)]
        [InlineData("Username", null)]
        [InlineData("Password", null)]
        public void StartStopsOnAMissingOrBadSettingWithItsOwnMessage(string key, string value)
        {
            var settings = Account.Settings();
            settings[key] = value;
            var error = Assert.ThrowsAny<Exception>(() => Account.Start(settings));
            Assert.Contains(key, error.Message);
            // Only the non-numeric case may carry "must be a number", so a missing setting needs
            // its own message that still names the key.
            Assert.Equal(value != null, error.Message.Contains("must be a number"));
        }

        [Fact]
        public void StartStopsWhenTheCloudFolderIsMissing()
        {
            var settings = Account.Settings();
            settings["cloudPath"] = "Public/Gone";
            Assert.Throws<DirectoryNotFoundException>(() => Account.Start(settings));
        }

        [Fact]
        public void FindsFilesAndFoldersUnderTheRootInAnyCaseWithOrWithoutTilde()
        {
            var provider = Account.Start();
            Assert.True(provider.FileExists("/Dropbox/readme.txt"));
            // Matching ignores case and accepts both the app-relative "~/" form and the absolute
            // form.
            Assert.True(provider.FileExists("~/DROPBOX/docs/prices.csv"));
            Assert.True(provider.DirectoryExists("/dropbox/docs/"));
            Assert.True(provider.DirectoryExists("~/Dropbox/"));
            Assert.False(provider.FileExists("/Dropbox/missing.txt"));
            Assert.False(provider.DirectoryExists("/Dropbox/missing/"));
        }

        [Fact]
        public void AFileIsNoFolderAndAFolderIsNoFile()
        {
            var provider = Account.Start();
            // "/Dropbox/docs" without a trailing slash names a folder, which must be neither a
            // file nor something GetFile returns.
            Assert.False(provider.FileExists("/Dropbox/docs"));
            Assert.Null(provider.GetFile("/Dropbox/docs"));
            Assert.False(provider.DirectoryExists("/Dropbox/readme.txt/"));
            Assert.Null(provider.GetDirectory("/Dropbox/readme.txt/"));
        }

        [Fact]
        public void ListsAFolderWithFoldersFirstAndItsParent()
        {
            var root = (UnifiedDirectory)Account.Start().GetDirectory("/Dropbox/");
            Assert.Equal(new[] { "/Dropbox/docs/" }, Paths(root.Directories));
            Assert.Equal(new[] { "/Dropbox/readme.txt" }, Paths(root.Files));
            // Children must list every folder before any file, in the same order as Directories
            // and Files.
            Assert.Equal(Paths(root.Directories).Concat(Paths(root.Files)), Paths(root.Children));
            // The provider's root has no parent, though the cloud folder behind it does.
            Assert.Null(root.Parent);

            var docs = (UnifiedDirectory)root.Directories.Cast<object>().Single();
            Assert.Equal("/Dropbox/", docs.Parent.VirtualPath);
            Assert.Equal(new[] { "/Dropbox/docs/meeting notes.txt", "/Dropbox/docs/prices.csv" }, Paths(docs.Files).OrderBy(p => p));
            Assert.Empty(docs.Directories);
            // Two children: no folders and the two files.
            Assert.Equal(2, docs.Children.Cast<object>().Count());
        }

        [Fact]
        public void GivesAFilesPropertiesOrNullWhenItIsMissing()
        {
            var provider = Account.Start();
            var file = (UnifiedFile)provider.GetFile("/Dropbox/docs/prices.csv");
            var local = new FileInfo(Path.Combine(Account.Folder, "Public/Site/docs/prices.csv"));
            Assert.Equal(local.Length, file.Length);
            Assert.Equal(local.LastWriteTime, file.Changed);
            Assert.Equal(file.Changed, file.Created);
            Assert.Equal(".csv", file.Extension);
            Assert.Equal("/Dropbox/docs/", file.Parent.VirtualPath);
            Assert.Null(provider.GetFile("/Dropbox/docs/missing.csv"));
            // A file under a missing folder must also give null rather than an exception.
            Assert.Null(provider.GetFile("/Dropbox/missing/prices.csv"));
        }

        [Fact]
        public void SavesASummaryThatTheNextReadSees()
        {
            var provider = Account.Start();
            var summary = ((UnifiedFile)provider.GetFile("/Dropbox/readme.txt")).Summary;
            Assert.Empty(summary.Dictionary);
            summary.Dictionary["note"] = "checked";
            summary.SaveChanges();
            // A fresh GetFile gives a new file object, so the saved value must be kept outside it
            // and found again by path.
            Assert.Equal("checked", ((UnifiedFile)provider.GetFile("/Dropbox/readme.txt")).Summary.Dictionary["note"]);
            // Summaries are kept per file: the note saved for readme.txt must not appear for
            // prices.csv.
            Assert.Empty(((UnifiedFile)provider.GetFile("/Dropbox/docs/prices.csv")).Summary.Dictionary);
        }

        [Fact]
        public async Task RetriesAFailedFetchAfterLoggingInAgain()
        {
            var settings = Account.Settings();
            settings["MetaDataRetries"] = "30";
            // With cloudPath "Public", /Dropbox/late/ maps to Public/late, a folder the background
            // task creates only after 150 ms.
            settings["cloudPath"] = "Public";
            var provider = Account.Start(settings);
            var client = provider.DropNetClient;
            var late = Path.Combine(Account.Folder, "Public/late");
            var appear = Task.Delay(150).ContinueWith(t => System.IO.Directory.CreateDirectory(late));
            // The first fetches fail until the folder appears, so 30 attempts must last past 150
            // ms; the answer is true only if a retry finds the folder.
            Assert.True(provider.DirectoryExists("/Dropbox/late/"));
            // A retry logs in again with a new client, so the client seen before must be replaced.
            Assert.NotSame(client, provider.DropNetClient);
            // Awaiting surfaces any error from creating the folder.
            await appear;
        }

        [Fact]
        public void GivesUpAfterMetaDataRetriesMoreAttempts()
        {
            var settings = Account.Settings();
            settings["MetaDataRetries"] = "3";
            var provider = Account.Start(settings);
            var clock = Stopwatch.StartNew();
            Assert.False(provider.DirectoryExists("/Dropbox/never/"));
            // The window bounds the summed pauses between the attempts on a folder that never
            // appears, so changing the pause or the count of attempts breaks this test.
            Assert.InRange(clock.ElapsedMilliseconds, 400, 490);
        }

        static string[] Paths(System.Collections.IEnumerable items)
        {
            // Both folders and files derive from VirtualFileBase, so one helper reads the paths of
            // either list.
            return items.Cast<VirtualFileBase>().Select(item => item.VirtualPath).ToArray();
        }
    }
}
