using ElriBex.Telbevio.TelbevioDisk.Common;

namespace ElriBex.Telbevio.TelbevioDisk.Cache {
    // Represents the managed cache status of a file.
    public enum CacheStatus {
        None, // WebDAV Client API did not recognize the existance of the file
        Partial, // Client API recognized the existance of the file, but it does not have full copy
        Complete, // Client API recognized the existance of the file, and it has a full copy
        /// <summary>
        /// Listed last, so its numeric value is the highest even though the copy may be incomplete.
        /// </summary>
        UnknownMD5 // Client API recognized the existance of the file, but it does not have the MD5 code
    }
}
