// A copy of the example's sample account in a temporary folder, which the DropNet stand-in serves to
// every test and to the example site run by SiteTests, and provider settings like those in the
// example's web.config.
using System;
using System.Collections.Specialized;
using System.IO;
using Provider = ValroVel.VPP.DropBox.VirtualPathProvider;

namespace Tests
{
    static class Account
    {
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../"));
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "dropbox-" + Guid.NewGuid().ToString("N"));

        static Account()
        {
            var sample = Path.Combine(Root, "example/account");
            foreach (var file in System.IO.Directory.GetFiles(sample, "*", SearchOption.AllDirectories))
            {
                var target = Folder + file.Substring(sample.Length);
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(target));
                System.IO.File.Copy(file, target);
            }
            Environment.SetEnvironmentVariable("DROPBOX_FOLDER", Folder);
            Environment.SetEnvironmentVariable("DROPBOX_UID", "12345");
        }

        public static NameValueCollection Settings()
        {
            return new NameValueCollection
            {
                { "virtualPath", "~/Dropbox/" }, { "customFileSummary", "~/FileSummary.config" },
                { "cloudPath", "Public/Site" }, { "MetaDataRetries", "1" }, { "APIKey", "key" },
                { "APISecret", "secret" }, { "Username", "editor" }, { "Password", "password" }
            };
        }

        public static Provider Start(NameValueCollection settings = null)
        {
            return new Provider("DropBox" + Guid.NewGuid().ToString("N"), settings ?? Settings());
        }
    }
}
