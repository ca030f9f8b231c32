/*
 * Stand-in for EPiServer CMS, the host program that loads this plug-in; it is not served by any
 * registry. Only the members the plug-in calls are here: the unified file system base types and an
 * in-memory dynamic data store that keeps one store per name for as long as the process runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Web;
using System.Web.Hosting;

namespace EPiServer.Web
{
    public static class VirtualPathUtilityEx
    {
        public static string ToAbsolute(string virtualPath)
        {
            return VirtualPathUtility.ToAbsolute(virtualPath, HttpRuntime.AppDomainAppVirtualPath ?? "/");
        }
    }
}

namespace EPiServer.Web.Hosting
{
    public abstract class VirtualPathUnifiedProvider : VirtualPathProvider
    {
        protected VirtualPathUnifiedProvider(string name, NameValueCollection configParameters)
        {
            ProviderName = name;
            ConfigurationParameters = configParameters;
        }

        public string ProviderName { get; private set; }
        public NameValueCollection ConfigurationParameters { get; private set; }
        public string VirtualPathRoot { get; protected set; }
        public bool IsAccessControlListSupported { get; protected set; }

        protected virtual void ValidateAndSetupConfigParams()
        {
            foreach (var key in new[] { "virtualPath", "customFileSummary" })
            {
                if (string.IsNullOrEmpty(ConfigurationParameters[key]))
                    throw new ArgumentException("Provider '" + ProviderName + "' requires the " + key + " setting");
            }
        }
    }

    public interface IUnifiedSummary
    {
        IDictionary Dictionary { get; }
        bool CanPersist { get; }
        void SaveChanges();
    }

    public abstract class UnifiedSummary : IUnifiedSummary
    {
        public abstract IDictionary Dictionary { get; }
        public abstract bool CanPersist { get; }
        public abstract void SaveChanges();
    }

    public abstract class UnifiedDirectory : VirtualDirectory
    {
        /// <summary>
        /// The summary path and bypassAccessCheck are dropped, so this stub makes no access checks,
        /// unlike EPiServer, which checks access unless asked to bypass it.
        /// </summary>
        protected UnifiedDirectory(VirtualPathUnifiedProvider provider, string virtualPath, string customSummaryFullPath, bool bypassAccessCheck)
            : base(virtualPath)
        {
            Provider = provider;
        }

        public VirtualPathUnifiedProvider Provider { get; private set; }
        public abstract UnifiedDirectory Parent { get; }
        public abstract UnifiedFile[] GetFiles();
        public abstract UnifiedDirectory[] GetDirectories();
        public abstract UnifiedFile CreateFile(string name);
        public abstract UnifiedFile CreateFile(string name, Guid id);
        public abstract UnifiedDirectory CreateSubdirectory(string path);
        public abstract void CopyTo(string newVirtualPath);
        public abstract void MoveTo(string newVirtualPath);
        public abstract void Delete();
    }

    public abstract class UnifiedFile : VirtualFile
    {
        protected UnifiedFile(UnifiedDirectory parent, VirtualPathUnifiedProvider provider, string virtualPath, bool bypassAccessCheck)
            : base(virtualPath)
        {
            Provider = provider;
        }

        public VirtualPathUnifiedProvider Provider { get; private set; }
        public abstract UnifiedDirectory Parent { get; }
        public abstract DateTime Created { get; }
        public abstract DateTime Changed { get; }
        public abstract string Extension { get; }
        public abstract long Length { get; }
        public abstract IUnifiedSummary Summary { get; }
        public abstract System.IO.Stream Open(System.IO.FileMode mode);
        public abstract System.IO.Stream Open(System.IO.FileMode mode, System.IO.FileAccess access);
        public abstract System.IO.Stream Open(System.IO.FileMode mode, System.IO.FileAccess access, System.IO.FileShare share);
        public abstract void CopyTo(string newVirtualPath);
        public abstract void CopyTo(string newVirtualPath, Guid fileId);
        public abstract void MoveTo(string newVirtualPath);
        public abstract void Delete();
    }
}

namespace EPiServer.Data
{
    public class Identity
    {
    }
}

namespace EPiServer.Data.Dynamic
{
    public interface IDynamicData
    {
        EPiServer.Data.Identity Id { get; set; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class EPiServerDataStoreAttribute : Attribute
    {
        public bool AutomaticallyRemapStore { get; set; }
    }

    public class DynamicDataStore
    {
        private readonly List<object> _items = new List<object>();

        /// <summary>
        /// Keeps the object itself in memory and returns nothing, where EPiServer's store writes it
        /// to the database and returns its Identity.
        /// </summary>
        public void Save(object value)
        {
            var data = value as IDynamicData;
            if (data != null && data.Id == null)
                data.Id = new EPiServer.Data.Identity();
            lock (_items)
            {
                if (!_items.Contains(value))
                    _items.Add(value);
            }
        }

        public IEnumerable<T> Items<T>()
        {
            lock (_items)
                return _items.OfType<T>().ToList();
        }
    }

    public class DynamicDataStoreFactory
    {
        private readonly Dictionary<string, DynamicDataStore> _stores = new Dictionary<string, DynamicDataStore>();

        public static readonly DynamicDataStoreFactory Instance = new DynamicDataStoreFactory();

        /// <summary>
        /// The type is ignored, so items of any type share one store per name and Items filters
        /// them, unlike EPiServer, which builds the store's definition from that type.
        /// </summary>
        public DynamicDataStore CreateStore(string storeName, Type type)
        {
            lock (_stores)
            {
                DynamicDataStore store;
                if (!_stores.TryGetValue(storeName, out store))
                    _stores[storeName] = store = new DynamicDataStore();
                return store;
            }
        }
    }
}
