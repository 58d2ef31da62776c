/*
 * Carries a used and a total byte count as a WebDAVResourceCache, so it can be stored wherever
 * such entries are, such as MetaDataCache values. Both values are plain settable fields with no
 * checks between them.
 */
using System;

namespace ElriBex.Telbevio.TelbevioDisk.Cache
{
    public class DiskSpaceCache : WebDAVResourceCache
    {
        protected UInt64 used;
        public UInt64 Used
        {
            get { return used; }
            set { used = value; }
        }

        protected UInt64 total;
        public UInt64 Total
        {
            get { return total; }
            set { total = value; }
        }

        public DiskSpaceCache(UInt64 used, UInt64 total)
            :base(true)
        {
            this.used = used;
            this.total = total;
        }
    }
}
