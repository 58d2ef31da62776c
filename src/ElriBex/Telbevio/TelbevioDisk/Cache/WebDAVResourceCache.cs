/*
 * Cached lookup result for one WebDAV resource, recording whether it exists, whether access was
 * forbidden, its resource data and its child names.
 */
using System.Collections.Generic;
using ElriBex.Telbevio.TelbevioDisk.Common;

namespace ElriBex.Telbevio.TelbevioDisk.Cache {
    public class WebDAVResourceCache {
        protected bool exist = false;
        protected bool forbidden = false;
        protected WebDAVResource resource = null;
        protected List<string> children = null;
        /// <summary>
        /// A missing or forbidden entry counts as valid with no resource data. An existing,
        /// permitted entry is valid only once Resource is set. Children is never checked.
        /// </summary>
        public bool Valid {
            get {
                if (!exist)
                    return true;
                if (forbidden)
                    return true;
                if (resource == null)
                    return false;
                return true;
            }
        }
        public bool Exist { get => exist; set => exist = value; }
        public bool Forbidden { get => forbidden; set => forbidden = value; }
        public WebDAVResource Resource { get => resource; set => resource = value; }
        /// <summary>
        /// Both constructors leave this null until it is assigned.
        /// </summary>
        public List<string> Children { get => children; set => children = value; }
        public WebDAVResourceCache (bool exsist) {
            this.exist = exsist;
        }
        public WebDAVResourceCache (bool exsist, WebDAVResource resource) {
            this.exist = exsist;
            this.resource = resource;
        }
    }
}
