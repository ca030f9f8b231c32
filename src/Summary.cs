/*
 * Stores editor notes for a hosted file as a string-to-string dictionary in the dynamic data
 * store, keyed by virtual path. Saving writes through the owning provider and clears its cached
 * copy, so the next read reloads from the store.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using EPiServer.Data;
using EPiServer.Data.Dynamic;
using EPiServer.Web.Hosting;

namespace ValroVel.VPP.DropBox
{
    public abstract class SummaryBase : UnifiedSummary
    {
        public override IDictionary Dictionary
        {
            get { return dictionary; }
        }

        private Dictionary<string, string> dictionary = new Dictionary<string, string>();
    }

    [EPiServerDataStore(AutomaticallyRemapStore = true)]
    public class Summary : SummaryBase, IDynamicData
    {

        public override bool CanPersist
        {
			get { return true; }
        }

        public UnifiedFile Parent
        {
            get { return null; }
            set { }
        }

        /// <summary>
        /// Replaces the contents pair by pair rather than swapping the dictionary; the value must
        /// be a Dictionary&lt;string, string&gt;, since any other type casts to null here.
        /// </summary>
        public IDictionary Dictionary
        {
            get { return base.Dictionary; }
            set
            {
                base.Dictionary.Clear();
                foreach (KeyValuePair<string, string> pair in value as Dictionary<string, string>)
                    base.Dictionary.Add(pair.Key, pair.Value);
            }
        }

        public string VirtualPath { get; set; }

        public Summary()
        {
        }

        internal VirtualPathProvider Provider { get; set; }

        public override void SaveChanges()
        {
            // Provider is set by File.Summary; a summary read straight from the store has none
            // until then.
            if (Provider == null) throw new Exception("Cannot save DropBox summary changes before the Provider is set");
            Provider.SummaryStore.Save(this);
            Provider.ResetSummaries();
        }

        Identity m_id;

        public Identity Id
        {
            get { return m_id; }
            set { m_id = value; }
        }
    }
}
