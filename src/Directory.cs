/*
 * Represents a folder in the hosted account as a CMS unified directory whose listing comes from
 * one cached metadata fetch. Folders created from a parent's listing reuse the metadata they were
 * given. Folders created from a path fetch it lazily with retries and, when asked, validate it at
 * construction. Child files and folders are built from the cached contents without further
 * per-item requests, parents are derived from the path, and creation, copy, move and delete only
 * show a refusal page.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Web.Hosting;
using System.Linq;
using System.Threading;
using DropNet.Models;
using DropNet;
using EPiServer.Web.Hosting;

namespace ValroVel.VPP.DropBox
{
    /// <summary>
    ///     A directory contained within the DropBox virtual folder structure
    /// </summary>
    public class Directory : UnifiedDirectory
    {
        #region Fields
        /// <summary>
        /// Backing cache for the _metaData property; clearing it forces the next read to fetch
        /// again.
        /// </summary>
        MetaData __metaData;
        UnifiedDirectory _parent;
        #endregion

        #region Properties

        public new VirtualPathProvider Provider
        {
            get { return (VirtualPathProvider)base.Provider; }
        }

        MetaData _metaData
        {
            get
            {
                // Each failure logs the shared client in again and waits 100 ms; with
                // MetaDataRetries of 2 the fetch runs at most 3 times, since attempt is checked
                // after incrementing. A null result without an exception counts as success.
                if (__metaData == null)
                {
                    var success = false;
                    var attempt = 0;
                    do
                    {
                        success = true;
                        attempt++;
                        try
                        {
                            __metaData = Provider.DropNetClient.GetMetaData(Provider.GetCloudPath(VirtualPath));
                        }
                        catch (Exception)
                        {
                            success = false;

                            Provider.InitialiseDropNetClient();

                            Thread.Sleep(100);
                        }
                    }
                    while (!success && attempt <= Provider.MetaDataRetries);

                    if (!success)
                    {
                        throw new DirectoryNotFoundException("Could not resolve DropBox metadata after " + Provider.MetaDataRetries + " retries for directory: " + VirtualPath);
                    }  
                }
                return __metaData;
            }
            set
            {
                __metaData = value;
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Used for listing entries: the given metadata is cached without a network call and the
        /// parent is known, so nothing is validated.
        /// </summary>
        public Directory(VirtualPathUnifiedProvider provider, string virtualPath, bool bypassAccessCheck, MetaData metaData, UnifiedDirectory parent) :
            base(provider, virtualPath, ((VirtualPathProvider)provider).CustomFileSummary, bypassAccessCheck)
        {
            _metaData = metaData;
            _parent = parent;
        }

        /// <summary>
        /// With checkValidNow the metadata is fetched during construction and the item must exist,
        /// be live and be a folder; without it nothing is fetched until a member needs the
        /// metadata.
        /// </summary>
        public Directory(VirtualPathUnifiedProvider provider, string virtualPath, bool bypassAccessCheck, bool checkValidNow) :
            base(provider, virtualPath, ((VirtualPathProvider)provider).CustomFileSummary, bypassAccessCheck)
        {
            if (checkValidNow)
            {
                if (_metaData == null)
                {
                    throw new DirectoryNotFoundException();
                }

                if (_metaData.Is_Deleted)
                {
                    throw new DirectoryNotFoundException("DropBox provider found a deleted directory was requested: " + virtualPath);
                }

                if (!_metaData.Is_Dir)
                {
                    throw new DirectoryNotFoundException("DropBox provider found a file when a directory was requested: " + virtualPath);
                }
            }
        }
        #endregion

        #region Properties / Methods

        public override IEnumerable Files
        {
            get { return GetFiles(); }
        }


        public override IEnumerable Directories
        {
            get { return GetDirectories(); }
        }

        public override EPiServer.Web.Hosting.UnifiedFile[] GetFiles()
        {
            var files = new List<File>();
            // As in GetDirectories, metadata taken from a parent listing is fetched again for its Contents.
            if (_metaData.Contents == null)
            {
                __metaData = null;
            }
            // Child paths are VirtualPath plus the entry name, which relies on folder paths ending
            // in a slash, as child folders are given below.
            foreach (var f in _metaData.Contents)
            {
                if (!f.Is_Dir && !f.Is_Deleted)
                    files.Add(new File(this, Provider, VirtualPath + f.Name, false, f));
            }
            return files.ToArray();
        }
        
        public override EPiServer.Web.Hosting.UnifiedDirectory[] GetDirectories()
        {
            var dirs = new List<Directory>();
            // Metadata taken from a parent listing can lack Contents; clearing the cache makes the
            // next read fetch this folder's own listing.
            if (_metaData.Contents == null)
            {
                __metaData = null;
            }
            foreach (var d in _metaData.Contents)
            {
                if (d.Is_Dir && !d.Is_Deleted)
                    dirs.Add(new Directory(Provider, VirtualPath + d.Name + "/", false, d, this));
            }
            return dirs.ToArray();
        }


        public override UnifiedDirectory Parent
        {
            get {
                if (_parent == null)
                {
                    // The root is matched by exact string; otherwise the parent path is rebuilt
                    // from all but the last segment, so /Dropbox/img/icons/ gives /Dropbox/img/.
                    if (this.VirtualPath == Provider.VirtualPathRoot)
                        return null;

                    var parts = this.VirtualPath.Split(new string[] { "/" }, StringSplitOptions.RemoveEmptyEntries);
                    var path = "/";
                    for (int i = 0; i < parts.Length - 1; i++)
                    {
                        path += parts[i] + "/";                        
                    }
                    // Built without validation, so nothing is fetched until the parent's metadata
                    // is read; the result is cached for later calls.
                    _parent = new Directory(Provider, path, false, false);
                }
                return _parent; 
            }
        }


        public override IEnumerable Children
        {
            get {
                var files = new List<VirtualFileBase>();
                // Folders are listed first; GetDirectories refreshes metadata that lacks Contents,
                // so GetFiles then reads a filled listing.
                files.AddRange(GetDirectories());
                files.AddRange(GetFiles());
                return files;
            }
        }


        public override void CopyTo(string newVirtualPath)
        {
            Provider.ShowResponse("You need to copy this directory on DropBox");
        }

        /// <summary>
        /// The id is ignored; both overloads only show the refusal page.
        /// </summary>
        public override EPiServer.Web.Hosting.UnifiedFile CreateFile(string name, Guid id)
        {
            return CreateFile(name);
        }
        public override EPiServer.Web.Hosting.UnifiedFile CreateFile(string name)
        {
            Provider.ShowResponse("You need to add files on DropBox");
            return null;
        }

        public override EPiServer.Web.Hosting.UnifiedDirectory CreateSubdirectory(string path)
        {
            Provider.ShowResponse("You need to add folders on DropBox");
            return null;
        }


        public override void Delete()
        {
            Provider.ShowResponse("You need to delete folders on DropBox");
        }


        public override void MoveTo(string newVirtualPath)
        {
            Provider.ShowResponse("You need to move folders on DropBox");
        }
        #endregion
    }

}
