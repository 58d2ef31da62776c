// Stand-in for the Dokan library (Windows file-system driver): the mount options.
namespace Dokan
{
    public class DokanOptions
    {
        public string MountPoint;
        public bool DebugMode;
        public bool UseStdErr;
        public bool UseKeepAlive;
        public string VolumeLabel;
        public bool NetworkDrive;
        public ushort ThreadCount;
        public bool RemovableDrive;
        public string UNCPath;
    }
}
