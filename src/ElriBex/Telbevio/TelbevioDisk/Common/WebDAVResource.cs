/*
 * Wraps one PROPFIND result, a decoded full URL and its property table from
 * WebDAVConnection.GetProperties, and derives file facts from it. The full URL is split into the
 * server root and the path below it. Properties are read from the table on each access, except
 * lockdiscovery, which the constructor parses once. CreateWebDAVItem fetches one item,
 * CreateFromHash wraps a whole listing, and FileInformation merges name, attributes, dates and
 * size into one record.
 */
namespace ElriBex.Telbevio.TelbevioDisk.Common {

    using System;
    using System.Collections;
    using System.IO;
    using System.Xml;
    using ElriBex.Telbevio.Connection;
    using ElriBex.Telbevio.Connection.Container;
    using ElriBex.Telbevio.Connection.Exceptions;
    using log4net;

    /// <summary>
    /// PROPFINDの応答1件から作るサーバ上のファイル・フォルダ
    /// </summary>
    public class WebDAVResource {

        public enum DAVContentType {
            COLLECTION,
            FILE
        }

        private string root;
        private string relativePath;
        private string publicHost;
        private Hashtable props;
        private bool attributesSet = false;
        private FileAttributes attributes;
        private bool serverFolderReadOnly;
        private ExtendLockDiscovery lockDiscovery;

        /// <param name="fullPath">エスケープを戻した完全URL(末尾の/なし)</param>
        /// <param name="props">ローカル名をキーにしたプロパティ</param>
        public WebDAVResource(string fullPath, Hashtable props, string serverRoot, string publicHost) {
            this.root = WebDAVConnection.RemoveLastSlash(serverRoot == null ? "" : serverRoot);
            // A URL outside the root keeps an empty root, so relativePath holds the whole URL.
            if (!fullPath.StartsWith(root)) {
                this.root = "";
            }
            this.relativePath = fullPath.Substring(root.Length);
            this.props = props;
            this.publicHost = publicHost;
            string lockXml = props["lockdiscovery"] as string;
            // An empty lockdiscovery element has no activelock, so lockDiscovery stays null when
            // the item is unlocked.
            if (lockXml != null && lockXml.Contains("activelock")) {
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(lockXml);
                lockDiscovery = new ExtendLockDiscovery(doc.DocumentElement);
            }
        }

        /// <summary>
        /// 1件のプロパティを取得(PROPFIND Depth 0)して作ります。
        /// </summary>
        public static WebDAVResource CreateWebDAVItem(WebDAVConnection con, string serverRoot, string path, ILog logger) {
            bool serverFolderReadOnly;
            // Only the first entry is used; when the server returned none, a WebDAVException with
            // the path is thrown.
            foreach (DictionaryEntry entry in con.GetProperties(path, "0", null, null, out serverFolderReadOnly)) {
                WebDAVResource resource = new WebDAVResource((string)entry.Key, (Hashtable)entry.Value, serverRoot, con.PublicHost);
                resource.ServerFolderReadOnly = serverFolderReadOnly;
                logger.Debug("CreateWebDAVItem:" + resource.FullPath);
                return resource;
            }
            throw new WebDAVException(path);
        }

        public static WebDAVResource[] CreateFromHash(Hashtable list, string serverRoot, string publicHost, ILog logger) {
            // The array follows Hashtable enumeration order, which is not defined.
            WebDAVResource[] resources = new WebDAVResource[list.Count];
            int i = 0;
            foreach (DictionaryEntry entry in list) {
                resources[i++] = new WebDAVResource((string)entry.Key, (Hashtable)entry.Value, serverRoot, publicHost);
            }
            logger.Debug("CreateFromHash:" + resources.Length);
            return resources;
        }

        public string FullPath { get { return root + relativePath; } }

        /// <summary>
        /// サーバルート以下のパス(先頭の/を含む)
        /// </summary>
        public string RelativePath { get { return relativePath; } set { relativePath = value; } }

        public string FileCreationDate { get { return props["creationdate"] as string; } }
        public string FileLastModified { get { return props["getlastmodified"] as string; } }

        public void SetCreationDate(DateTime date) {
            // These setters change only the local table, not the server; creationdate uses ISO
            // 8601 UTC form.
            props["creationdate"] = date.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'");
        }

        public void SetLastModified(DateTime date) {
            // getlastmodified uses the RFC 1123 "r" form in UTC.
            props["getlastmodified"] = date.ToUniversalTime().ToString("r");
        }

        public long FileSize {
            get {
                long size = 0;
                // A missing or non-numeric length gives 0.
                long.TryParse(props["getcontentlength"] as string, out size);
                return size;
            }
        }

        public DAVContentType ContentType {
            get {
                string type = props["resourcetype"] as string;
                // The raw resourcetype XML is searched, so a collection child element marks a
                // folder.
                return (type != null && type.Contains("collection")) ? DAVContentType.COLLECTION : DAVContentType.FILE;
            }
        }

        /// <summary>
        /// telbeviodisk-attributesがあればその値、無ければDirectoryかNormal。telbeviodisk-readonlyが1ならReadOnly。
        /// </summary>
        public FileAttributes Attributes {
            get {
                // Once assigned, the set value overrides everything derived from the properties.
                if (attributesSet) {
                    return attributes;
                }
                int value;
                FileAttributes attr = ContentType == DAVContentType.COLLECTION ? FileAttributes.Directory : FileAttributes.Normal;
                // The server value replaces the default wholesale, Directory included; that bit is
                // restored below for folders.
                if (int.TryParse(props["telbeviodisk-attributes"] as string, out value)) {
                    attr = (FileAttributes)value;
                }
                if ((props["telbeviodisk-readonly"] as string) == "1") {
                    attr |= FileAttributes.ReadOnly;
                }
                if (ContentType == DAVContentType.COLLECTION) {
                    attr |= FileAttributes.Directory;
                }
                if (attr != FileAttributes.Normal) {
                    // Normal must stand alone. Example: attributes "128" with readonly "1" give
                    // 129, which becomes 1 (ReadOnly).
                    attr &= ~FileAttributes.Normal;
                }
                // An attributes value of "0" on a file leaves 0, which is returned as Normal.
                return attr == 0 ? FileAttributes.Normal : attr;
            }
            set {
                attributes = value;
                attributesSet = true;
            }
        }

        public bool ServerFolderReadOnly { get { return serverFolderReadOnly; } set { serverFolderReadOnly = value; } }

        /// <summary>
        /// サーバ上のロック(無ければnull)
        /// </summary>
        public ExtendLockDiscovery LockDiscovery { get { return lockDiscovery; } set { lockDiscovery = value; } }

        public string MD5 { get { return props["md5"] as string; } }

        public string WebPublicAddress {
            get {
                string address = props["publicaddress"] as string;
                // The public host is prefixed to the server's relative address; the result is null
                // when there is no address.
                return address == null ? null : publicHost + address;
            }
        }

        /// <summary>
        /// Only the exact text "true" counts.
        /// </summary>
        public bool IsWebDelivery { get { return (props["webdelivery"] as string) == "true"; } }

        public Dokan.FileInformation FileInformation {
            get {
                Dokan.FileInformation info = new Dokan.FileInformation();
                DateTime created = DateTime.MinValue;
                DateTime modified = DateTime.MinValue;
                // An unparsable or missing date leaves DateTime.MinValue.
                DateTime.TryParse(FileCreationDate, out created);
                DateTime.TryParse(FileLastModified, out modified);
                // The name is the last segment of the full URL.
                info.FileName = Path.GetFileName(FullPath);
                info.Attributes = Attributes;
                info.CreationTime = created;
                info.LastWriteTime = modified;
                // No access-time property is read, so the last-modified time is used as the access
                // time.
                info.LastAccessTime = modified;
                info.Length = FileSize;
                return info;
            }
        }
    }
}
