/*
 * Mounts a TelbevioDisk as a Dokan file system at a drive letter. The constructor only stores the
 * settings, label, letter, network flag and UNC path, and MountDrive turns them into DokanOptions
 * and hands them with the disk to DokanNet.DokanMain.
 */
using ElriBex.Telbevio.TelbevioDisk.Common;
using Dokan;

namespace ElriBex.Telbevio.TelbevioDisk
{
    public class DriveMounter
    {
        DAVSetting setting;
        string volumeLabel;
        string uncPath = "";
        char driveLetter;
        bool networkDrive;
        TelbevioDisk disk;

        public DriveMounter(DAVSetting setting, string volumeLabel, char driveLetter, bool networkDrive, string uncPath, TelbevioDisk disk)
        {
            this.setting = setting;
            this.volumeLabel = volumeLabel;
            this.driveLetter = driveLetter;
            this.networkDrive = networkDrive;
            this.disk = disk;
            this.uncPath = uncPath;
        }

        public void MountDrive()
        {
            DokanOptions dokanOptions = new DokanOptions();
            // Builds the mount point from the drive letter; for example, 'Z' gives "Z:\".
            dokanOptions.MountPoint = driveLetter.ToString() + @":\";
            dokanOptions.DebugMode = false;
            dokanOptions.UseStdErr = false;
            dokanOptions.UseKeepAlive = true;
            dokanOptions.VolumeLabel = volumeLabel;
            dokanOptions.NetworkDrive = networkDrive;
            // Dokan serves file system callbacks on four threads, so the handlers in disk may run
            // concurrently.
            dokanOptions.ThreadCount = 4;
            dokanOptions.RemovableDrive = false;
            dokanOptions.UNCPath = uncPath; 
            // The disk object is passed as the handler for the file system callbacks, and
            // DisplayName from the DAVSetting is passed along with it.
            DokanNet.DokanMain(dokanOptions, disk, setting.DisplayName);
        }
    }
}
