/*
 * A cache built on ExpiryCacheGeneric that maps paths to WebDAVResourceCache entries and can also
 * edit a cached folder's list of children. Each helper looks up the parent while holding SyncRoot,
 * releases that lock, and then locks only that parent's Children list for the change. Editing one
 * folder's children therefore does not block the rest of the cache. A parent that is not cached,
 * or has no child list, is left unchanged.
 */
using System;
using System.Collections.Generic;

using ElriBex.Common.Resource;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.TelbevioDisk.Common;
using ElriBex.Telbevio.TelbevioDisk.Launcher;
using ElriBex.Telbevio.TelbevioDisk.Util;
using ElriBex.Telbevio.TelbevioDisk.Common.Cache;
using log4net;
using ElriBex.Telbevio.Connection.Exceptions;

namespace ElriBex.Telbevio.TelbevioDisk.Cache
{
    public class MetaDataCache:ExpiryCacheGeneric<string , WebDAVResourceCache>
    {  
        public void RemoveChild(string parent, string child)
        {
            WebDAVResourceCache parentFolder = null;
            lock (this.SyncRoot)
            {
                parentFolder = this[parent];
                if (parentFolder == null) return;
                if (parentFolder.Children == null) return;
            }

            lock (parentFolder.Children)
            {
                parentFolder.Children.Remove(child);
            }
        }

        public void AddChild(string parent, string child)
        {
            WebDAVResourceCache parentFolder = null;
            lock (this.SyncRoot)
            {
                parentFolder=this[parent];
                if (parentFolder == null) return;
                if (parentFolder.Children == null) return;
            }
            lock (parentFolder.Children)
            {
                // The add is skipped when the name is already listed, so repeated adds leave a
                // single entry.
                if(!parentFolder.Children.Contains(child)) parentFolder.Children.Add(child);
            }
        }
    }
}
