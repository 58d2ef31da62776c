/*
 * Plain data holder describing one file system entry: its attributes, three timestamps, size and
 * name.
 */
using System;
using System.IO;

namespace Dokan
{
    public class FileInformation
    {
        public FileAttributes Attributes;
        public DateTime CreationTime;
        public DateTime LastAccessTime;
        public DateTime LastWriteTime;
        public long Length;
        public string FileName;
    }
}
