/*
 * Maps a configured branch of the site's virtual path space onto a folder in a hosted file
 * account. It answers file and directory lookups under that branch and passes every other path to
 * the previous provider in the chain. The constructor validates configuration, normalises the
 * cloud folder, logs the shared client in and checks that the root folder exists before any
 * request is served. Lookups build Directory and File objects that fetch metadata through the
 * shared client, and a lazily loaded summary cache keyed by virtual path backs editor notes and is
 * cleared after each save.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Web;
using System.Web.Hosting;
using DropNet;
using EPiServer.Data.Dynamic;
using EPiServer.Web.Hosting;
using EPiServer.Web;

namespace ValroVel.VPP.DropBox
{
    public class VirtualPathProvider : VirtualPathUnifiedProvider
    {
        #region Fields
        private string _cloudPath;
        private Directory _root;
        private DynamicDataStore _summaryStore;
        private Dictionary<string, Summary> _summaries;
        private readonly object _summariesLock = new object();

        #endregion

        #region Properties
        public string CustomFileSummary { get; private set; }
        internal DropNetClient DropNetClient{ get; private set; }
        internal int MetaDataRetries { get; private set; }
        #endregion

        #region Constructors

        /// <summary>
        /// Order matters: VirtualPathRoot is needed by GetCloudPath, and the client must be logged
        /// in before the root Directory is built, because building it with checkValidNow fetches
        /// metadata and throws DirectoryNotFoundException if the cloud folder is missing.
        /// </summary>
        public VirtualPathProvider(string name, NameValueCollection configParameters)
            : base(name, configParameters)
        {
            ValidateAndSetupConfigParams();

            VirtualPathRoot = VirtualPathUtilityEx.ToAbsolute(ConfigurationParameters["virtualPath"]);
            CustomFileSummary = VirtualPathUtilityEx.ToAbsolute(ConfigurationParameters["customFileSummary"]);
            IsAccessControlListSupported = false;
            _cloudPath = ConfigurationParameters["cloudPath"];
            if (string.IsNullOrEmpty(_cloudPath))
            {
                throw new Exception("DropBox Path Provider '" + name + "' requires a cloudPath attribute set on it's episerver.config definition");
            }
            // Forces leading and trailing slashes, so a configured value of Files becomes /Files/
            // and GetCloudPath can append the rest of a virtual path directly.
            if (!_cloudPath.StartsWith("/")) 
                _cloudPath = "/" + _cloudPath;
            if (!_cloudPath.EndsWith("/")) 
                _cloudPath += "/";

            if (string.IsNullOrEmpty(ConfigurationParameters["MetaDataRetries"]))
            {
                throw new Exception("DropBox Path Provider '" + name + "' requires a MetaDataRetries attribute set on it's episerver.config definition");
            }
            int retries;
            // MetaDataRetries counts extra attempts after the first; Directory tries a metadata
            // fetch up to MetaDataRetries + 1 times.
            if (!int.TryParse(ConfigurationParameters["MetaDataRetries"], out retries))
            {
                throw new Exception("DropBox Path Provider '" + name + "' MetaDataRetries attribute must be a number (set on it's episerver.config definition)");
            }
            MetaDataRetries = retries;

            if (string.IsNullOrEmpty(ConfigurationParameters["APIKey"]))
            {
                throw new Exception("DropBox Path Provider '" + name + "' requires an APIKey attribute set on it's episerver.config definition");
            }

            if (string.IsNullOrEmpty(ConfigurationParameters["APISecret"]))
            {
                throw new Exception("DropBox Path Provider '" + name + "' requires an APISecret attribute set on it's episerver.config definition");
            }

            if (string.IsNullOrEmpty(ConfigurationParameters["Username"]))
            {
                throw new Exception("DropBox Path Provider '" + name + "' requires a Username attribute set on it's episerver.config definition");
            }

            if (string.IsNullOrEmpty(ConfigurationParameters["Password"]))
            {
                throw new Exception("DropBox Path Provider '" + name + "' requires a Password attribute set on it's episerver.config definition");
            }

            InitialiseDropNetClient();
            
            _root = new Directory(this, VirtualPathRoot, false, true);
        }

        /// <summary>
        /// Replaces the shared client with a freshly logged-in one; Directory calls this after each
        /// failed metadata fetch, so every later caller gets the new client.
        /// </summary>
        internal void InitialiseDropNetClient()
        {
            DropNetClient = new DropNetClient(ConfigurationParameters["APIKey"], ConfigurationParameters["APISecret"]);
            if (DropNetClient == null)
            {
                throw new Exception("Could not initiate DropBox Path Provider client for: " + ProviderName);
            }
            DropNetClient.UserLogin = DropNetClient.Login(ConfigurationParameters["Username"], ConfigurationParameters["Password"]);
        }

        /// <summary>
        /// Swaps the virtual root prefix for the cloud folder by length only, without checking the
        /// prefix; with root /Dropbox/, cloud path /Files/ and /Dropbox/img/a.png this gives
        /// /Files/img/a.png.
        /// </summary>
        internal string GetCloudPath(string virtualPath)
        {
            return _cloudPath + virtualPath.Remove(0, VirtualPathRoot.Length);
        }
        
        #endregion

        #region Methods

        /// <summary>
        /// Paths may arrive app-relative; the tilde is stripped only for the prefix test, which
        /// ignores case, while the previous provider still gets the unchanged path.
        /// </summary>
        public override bool FileExists(string virtualPath)
        {
            string path = virtualPath;
            if (virtualPath.StartsWith("~")) path = path.Remove(0, 1);
            if (path.StartsWith(_root.VirtualPath, StringComparison.InvariantCultureIgnoreCase))
            {
                // A file exists only if its parent folder and its own metadata both resolve as
                // live items of the right kind.
                return (FindFile(path) != null);
            }
            else
                return Previous.FileExists(virtualPath);
        }

        public override bool DirectoryExists(string virtualDir)
        {
            string path = virtualDir;
            if (virtualDir.StartsWith("~")) path = path.Remove(0, 1);
            if (path.StartsWith(_root.VirtualPath, StringComparison.InvariantCultureIgnoreCase))
            {
                return (FindDirectory(path) != null);
            }
            else
                return Previous.DirectoryExists(virtualDir);
        }

        public override VirtualFile GetFile(string virtualPath)
        {
            string path = virtualPath;
            if (virtualPath.StartsWith("~")) path = path.Remove(0, 1);
            if (path.StartsWith(_root.VirtualPath, StringComparison.InvariantCultureIgnoreCase))
            {
                return FindFile(path);
            }
            else
                return Previous.GetFile(virtualPath);
        }


        public override VirtualDirectory GetDirectory(string virtualDir)
        {
            string path = virtualDir;
            if (virtualDir.StartsWith("~")) path = path.Remove(0, 1);
            if (path.StartsWith(_root.VirtualPath, StringComparison.InvariantCultureIgnoreCase))
            {
                return FindDirectory(path);
            }
            else
                return Previous.GetDirectory(virtualDir);
        }

        #endregion

        /// <summary>
        /// Resolves the parent folder first, so a missing folder returns null before the file's own
        /// metadata is fetched.
        /// </summary>
        private File FindFile(string virtualPath)
        {
            var name = VirtualPathUtility.GetFileName(virtualPath);
            var dir = FindDirectory(VirtualPathUtility.GetDirectory(virtualPath));
            if (dir == null)
            {
                return null;
            }
            File file = null;
            try
            {
                // A missing, non-file or deleted item is turned into null.
                file = new File(dir, this, virtualPath, false);
            }
            catch (FileNotFoundException)
            {
            }
            catch (DirectoryNotFoundException)
            {
            }
            return file;
        }

        /// <summary>
        /// Builds the folder with immediate validation; a missing, deleted or non-folder item, or
        /// metadata that still fails after all retries, surfaces as DirectoryNotFoundException and
        /// yields null.
        /// </summary>
        private Directory FindDirectory(string virtualPath)
        {
            Directory dir = null;
            try
            {
                dir = new Directory(this, virtualPath, false, true);
            }
            catch (DirectoryNotFoundException)
            {
            }
            return dir;
        }

        /// <summary>
        /// Replaces any buffered output with a small HTML page holding the message and a back link,
        /// then ends the response, so code after a call does not run for this request.
        /// </summary>
        internal void ShowResponse(string Message)
        {
            HttpContext.Current.Response.ClearContent();
            HttpContext.Current.Response.Write("<html><head><title>DropBox Provider Message</title></head><body><p>"
                + Message + "</p><p><a href=\"javascript:history.go(-1);\">Back &gt;&gt;&gt;</a></p></body></html>");
            HttpContext.Current.Response.End();
        }

        /// <summary>
        /// Created on first use and named after the provider, so each configured provider instance
        /// keeps its summaries in its own store.
        /// </summary>
        internal DynamicDataStore SummaryStore
        {
            get
            {
                if (_summaryStore == null)
                {
                    _summaryStore = DynamicDataStoreFactory.Instance.CreateStore(
                        this.ProviderName,
                        typeof(Summary)
                        );
                }

                return _summaryStore;
            }
        }

        /// <summary>
        /// Loaded once and reused until ResetSummaries clears it; a MissingMethodException during
        /// loading triggers exactly one more attempt, and a second failure propagates. Loading and
        /// clearing hold one lock, so concurrent requests see only a fully loaded dictionary.
        /// </summary>
        internal Dictionary<string, Summary> Summaries
        {
            get
            {
                lock (_summariesLock)
                {
                    if (_summaries == null)
                    {
                        try
                        {
                            LoadSummaries();
                        }
#pragma warning disable
                        catch (MissingMethodException)
                        {
                            //there is a strange bug which causes the following
                            //System.MissingMethodException: Constructor on type 'Microsoft.Speech.Internal.TTSEngineInstaller' not found.
                            //try again
                            LoadSummaries();
                        }
#pragma warning restore
                    }
                    return _summaries;
                }
            }
        }

        /// <summary>
        /// Add throws if two stored summaries share a virtual path, and lookups are case-sensitive
        /// since the dictionary uses the default comparer.
        /// </summary>
        private void LoadSummaries()
        {
            _summaries = new Dictionary<string, Summary>();
            foreach (var s in SummaryStore.Items<Summary>())
            {
                _summaries.Add(s.VirtualPath, s);
            }
        }

        internal void ResetSummaries()
        {
            lock (_summariesLock)
            {
                _summaries = null;
            }
        }
    }
}
