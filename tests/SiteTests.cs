// Requests run through ASP.NET in-process against the example site, whose Global.asax creates the
// provider from its web.config and registers it, for the jobs that need a request.
using System.IO;
using ValroVel.VPP.DropBox.Example;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Reading Account.Root runs Account's static constructor first, which copies the sample and
    /// sets the environment variables; these belong to the process, so the site's separate
    /// application domain sees them. xUnit creates this fixture once for all of SiteTests.
    /// </summary>
    public class ExampleSite
    {
        public readonly Site Site = Program.Start(Path.Combine(Account.Root, "example"));
    }

    public class SiteTests : IClassFixture<ExampleSite>
    {
        private readonly Site _site;

        public SiteTests(ExampleSite example)
        {
            _site = example.Site;
        }

        [Fact]
        public void RedirectsAFileRequestToThePublicAddressWithEachSegmentEncoded()
        {
            var answer = _site.Run("/dropbox/docs/meeting notes.txt");
            // The address is built from uid 12345 and the cloud path with its leading Public
            // folder dropped, and the space is encoded as %20; 302 is the redirect status.
            Assert.Contains("Status: 302\nLocation: http://dl.dropbox.com/u/12345/Site/docs/meeting%20notes.txt\n", answer);
        }

        [Fact]
        public void PassesPathsOutsideTheRootToThePreviousProvider()
        {
            // /readme.txt lies outside /Dropbox/, so the previous provider must answer, and it has
            // no such file.
            Assert.Contains("Status: 404", _site.Run("/readme.txt"));
            // The handler's listing of /Dropbox/ must show the file that the provider serves from
            // the account.
            Assert.Contains("file /Dropbox/readme.txt", _site.Run("/FileManager.ashx?dir=/Dropbox/"));
        }

        [Theory]
        [InlineData("dir=/Dropbox/docs/&do=createfile", "You need to add files on DropBox")]
        [InlineData("dir=/Dropbox/docs/&do=createfolder", "You need to add folders on DropBox")]
        [InlineData("dir=/Dropbox/docs/&do=copy", "You need to copy this directory on DropBox")]
        [InlineData("dir=/Dropbox/docs/&do=move", "You need to move folders on DropBox")]
        [InlineData("dir=/Dropbox/docs/&do=delete", "You need to delete folders on DropBox")]
        [InlineData("file=/Dropbox/readme.txt&do=copy", "You need to copy files on DropBox")]
        [InlineData("file=/Dropbox/readme.txt&do=move", "You need to move files on DropBox")]
        [InlineData("file=/Dropbox/readme.txt&do=delete", "You need to delete this file on DropBox")]
        public void RefusesChangesWithTheirOwnMessage(string query, string message)
        {
            // dir= names a folder and file= names a file, while do= names the change, and each
            // refusal must come back as its own paragraph.
            var answer = _site.Run("/FileManager.ashx?" + query);
            Assert.Contains("<p>" + message + "</p>", answer);
            Assert.DoesNotContain("length", answer);
            Assert.DoesNotContain("child", answer);
        }
    }
}
