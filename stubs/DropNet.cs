/*
 * Stand-in for the DropNet client of the Dropbox service, which can't be reached here. A local
 * folder stands for the account: the environment variable DROPBOX_FOLDER names it and DROPBOX_UID
 * gives the account's uid. Metadata is computed from that folder; a path that is not there throws,
 * as the service's not-found answer does.
 */
using System;
using System.Collections.Generic;
using System.IO;
using DropNet.Models;

namespace DropNet
{
    /// <summary>
    /// The key and secret are ignored here, where the real client uses them to sign its calls to
    /// the service.
    /// </summary>
    public class DropNetClient
    {
        private readonly string _folder = Environment.GetEnvironmentVariable("DROPBOX_FOLDER");

        public DropNetClient(string apiKey, string apiSecret)
        {
        }

        public UserLogin UserLogin { get; set; }

        /// <summary>
        /// The email and password are ignored: any values log in once the folder exists, where the
        /// service checks them.
        /// </summary>
        public UserLogin Login(string email, string password)
        {
            if (string.IsNullOrEmpty(_folder) || !System.IO.Directory.Exists(_folder))
                throw new InvalidOperationException("DROPBOX_FOLDER must name the folder that stands for the account");
            return new UserLogin();
        }

        public AccountInfo Account_Info()
        {
            return new AccountInfo { uid = Environment.GetEnvironmentVariable("DROPBOX_UID") };
        }

        public MetaData GetMetaData(string path)
        {
            if (UserLogin == null)
                throw new InvalidOperationException("Not logged in");
            path = "/" + path.Trim('/');
            var local = Path.Combine(_folder, path.TrimStart('/'));
            if (System.IO.Directory.Exists(local))
            {
                var meta = Describe(new DirectoryInfo(local), path);
                meta.Contents = new List<MetaData>();
                foreach (var entry in new DirectoryInfo(local).GetFileSystemInfos())
                    meta.Contents.Add(Describe(entry, path.TrimEnd('/') + "/" + entry.Name));
                return meta;
            }
            if (System.IO.File.Exists(local))
                return Describe(new FileInfo(local), path);
            throw new FileNotFoundException("Not found: " + path);
        }

        private static MetaData Describe(FileSystemInfo entry, string path)
        {
            var file = entry as FileInfo;
            return new MetaData
            {
                Name = entry.Name,
                Path = path,
                Is_Dir = file == null,
                Bytes = file == null ? 0 : file.Length,
                ModifiedDate = entry.LastWriteTime,
                Extension = file == null ? "" : file.Extension
            };
        }
    }
}

namespace DropNet.Models
{
    public class UserLogin
    {
    }

    public class AccountInfo
    {
        public string uid { get; set; }
    }

    public class MetaData
    {
        public List<MetaData> Contents { get; set; }
        public bool Is_Dir { get; set; }
        public bool Is_Deleted { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public long Bytes { get; set; }
        public DateTime ModifiedDate { get; set; }
        public string Extension { get; set; }
    }
}
