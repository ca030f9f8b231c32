/*
 * Represents one file of the hosted account as a CMS unified file, built either from metadata
 * already fetched by a directory listing or by fetching metadata for its own path. Size, dates and
 * extension all come from that cached metadata. Opening the file redirects the browser to the
 * account's public download address. Editor notes are looked up in the provider's summary cache,
 * and copy, move and delete only write a refusal page through the provider.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Web;
using DropNet.Models;
using EPiServer.Web.Hosting;
using EPiServer.Data.Dynamic;

namespace ValroVel.VPP.DropBox
{
	internal class File : UnifiedFile
    {
        #region Fields
        /// <summary>
        /// Snapshot of the hosted item's metadata; it is never refreshed, so later changes in the
        /// account are not seen by this instance.
        /// </summary>
        readonly MetaData _metaData;
        readonly UnifiedDirectory _parent;
        
        private Summary _summary;
        #endregion

        #region Properties

        /// <summary>
        /// Hides the base Provider behind a cast to this assembly's provider type, so the shared
        /// client, path mapping and summary cache are reachable.
        /// </summary>
        private new VirtualPathProvider Provider
        {
            get { return (VirtualPathProvider)base.Provider; }
        }

        #endregion

        #region Constructors
        public File(UnifiedDirectory directory, VirtualPathUnifiedProvider provider, String virtualPath, bool bypassAccessCheck, MetaData metaData)
            : base(directory, provider, virtualPath, bypassAccessCheck)
        {
            _parent = directory;
            _metaData = metaData;
        }

        /// <summary>
        /// Used when only a path is known: fetches metadata over the network and turns each failure
        /// into an exception, which FindFile relies on to report a missing file.
        /// </summary>
        public File(UnifiedDirectory directory, VirtualPathUnifiedProvider provider, String virtualPath, bool bypassAccessCheck)
            : base(directory, provider, virtualPath, bypassAccessCheck)
        {
            _parent = directory;
            try
            {
                _metaData = Provider.DropNetClient.GetMetaData(Provider.GetCloudPath(virtualPath));
            }
            catch(Exception)
            {
                // Any client error, including a network failure, is reported as a missing file.
                throw new FileNotFoundException("Could not resolve DropBox metadata for file: " + virtualPath);
            }

            if (_metaData == null)
            {
                throw new FileNotFoundException();
            }

            if (_metaData.Is_Deleted)
            {
                throw new DirectoryNotFoundException("DropBox provider found a deleted file was requested: " + virtualPath);
            }

            if (_metaData.Is_Dir)
            {
                throw new FileNotFoundException("DropBox provider found a directory when a file was requested: " + virtualPath);
            }

        }
        #endregion

        #region Properties / Methods
        
        /// <summary>
        /// The metadata carries only a modified date, so creation time reports the same value.
        /// </summary>
        public override DateTime Created
        {
            get { return Changed; }
        }

        public override DateTime Changed
        {
            get { return _metaData.ModifiedDate; }
        }

        public override string Extension
        {
            get { return _metaData.Extension; }
        }


        public override long Length
        {
            get { return _metaData.Bytes; }
        }


        public override Stream Open()
        {
            return Open(FileMode.Open);
        }


        public override Stream Open(FileMode mode)
        {
            return Open(mode, FileAccess.Read);
        }


        public override Stream Open(FileMode mode, FileAccess access)
        {
            return Open(mode, access, FileShare.Read);
        }


        public override Stream Open(FileMode mode, FileAccess access, FileShare share)
        {
            //for now we need to direct to a public folder with no auth.
            var u = _metaData.Path;
            // Removes the seven characters of "/Public" but keeps the slash after them; for
            // example "/Public/pics/a b.png" becomes "/pics/a b.png", which splits into "pics" and
            // "a b.png". Paths outside that folder keep all their segments.
            if (u.StartsWith("/Public/")) u = u.Remove(0, 7);
            var pathParts = u.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
            // Rebuilds the address from the account's uid, fetched from the account info call on
            // every open, plus each segment encoded on its own, so "a b.png" becomes "a%20b.png"
            // while the separators stay plain.
            u = "http://dl.dropbox.com/u/" + Provider.DropNetClient.Account_Info().uid;
            foreach (var p in pathParts)
            {
                u += "/" + HttpUtility.UrlPathEncode(p);
            }
            // Redirect with only a URL ends the current response, so the browser fetches the file
            // from the hosting service and no stream is produced here.
            HttpContext.Current.Response.Redirect(u);
            return null;
        }

        public override UnifiedDirectory Parent
        {
            get { return _parent; }
        }

        public override EPiServer.Web.Hosting.IUnifiedSummary Summary
        {
            get
            {
                // Looked up once per File instance; a path with no stored summary gets a fresh
                // empty one that exists only in memory until SaveChanges.
                if (_summary == null)
                {
                    if (Provider.Summaries.ContainsKey(VirtualPath))
                        _summary = Provider.Summaries[VirtualPath];
                    else
                        _summary = new Summary
                        {
                            VirtualPath = VirtualPath,
                            Dictionary = new Dictionary<string, string>()
                        };
                    // Provider must be set on both stored and new summaries, because SaveChanges
                    // throws without it.
                    _summary.Provider = Provider;
                }
                return _summary;

            }
        }


        /// <summary>
        /// Each mutating call writes a message page and ends the response instead of changing
        /// anything in the account.
        /// </summary>
        public override void Delete()
        {
            //we can add this functionality but we shouldnt allow deletes on the live site
            Provider.ShowResponse("You need to delete this file on DropBox");
        }

        public override void CopyTo(string newVirtualPath)
        {
            Provider.ShowResponse("You need to copy files on DropBox");
        }
        /// <summary>
        /// The file id is ignored; the call gets the same refusal.
        /// </summary>
        public override void CopyTo(string newVirtualPath, Guid fileId)
        {
            CopyTo(newVirtualPath);
        }

        public override void MoveTo(string newVirtualPath)
        {
            Provider.ShowResponse("You need to move files on DropBox");
        }

        #endregion
    }
}
