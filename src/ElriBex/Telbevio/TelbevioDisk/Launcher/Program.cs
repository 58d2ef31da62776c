/*
 * Starts the client. A named mutex makes a second copy return at once. Setting files named on the
 * command line, or, with no arguments, every setting file marked for startup, are loaded, and each
 * drive is initialised while a wait window is shown. Each drive that initialises gets its own
 * mounting thread. The main form runs the message loop and is closed from the last mounting thread
 * to finish, which ends Main and releases the mutex.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using ElriBex.Common.Resource;
using ElriBex.Telbevio.TelbevioDisk.Common;

namespace ElriBex.Telbevio.TelbevioDisk.Launcher
{
    /// <summary>
    /// 起動: 引数の設定ファイル(無ければ自動起動の設定すべて)のドライブをマウントし、すべてアンマウントされるまでトレイに常駐します。
    /// </summary>
    public static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            ElriBex.Telbevio.TelbevioDisk.Constants.LoadResource();
            Common.Constants.LoadResource();
            Common.Constants.SetUICulture();
            // New threads, including the mounting threads below, take this UI culture.
            CultureInfo.DefaultThreadCurrentUICulture = Thread.CurrentThread.CurrentUICulture;

            bool createdNew;
            // The mutex is owned from creation and held until the using block ends, so a second
            // process sees createdNew false.
            using (Mutex mutex = new Mutex(true, ElriBex.Telbevio.TelbevioDisk.Constants.MUTEX_NANE, out createdNew))
            {
                if (!createdNew)
                {
                    return;
                }
                List<DAVSetting> settings = new List<DAVSetting>();
                foreach (string file in args.Length > 0 ? args : DAVSetting.GetAllSettingFiles())
                {
                    DAVSetting setting = new DAVSetting(file);
                    // Files given as arguments are used whatever their Startup flag says.
                    if (args.Length > 0 || setting.Startup)
                    {
                        settings.Add(setting);
                    }
                }

                Form waitForm = new Form();
                waitForm.Text = ResourceMessage.GetMessage(typeof(Program), 1);
                List<TelbevioDisk> disks = new List<TelbevioDisk>();
                List<DriveMounter> mounters = new List<DriveMounter>();
                foreach (DAVSetting setting in settings)
                {
                    if (args.Length == 0)
                    {
                        // The delay happens only at automatic start, in seconds and one setting
                        // after another; for example, 5 waits 5000 ms before that drive.
                        Thread.Sleep(setting.StartupWait * 1000);
                    }
                    if (String.IsNullOrEmpty(setting.ServerRoot))
                    {
                        setting.ServerRoot = setting.GetServerRoot();
                        // A drive whose server root cannot be found is skipped.
                        if (setting.ServerRoot == null)
                        {
                            continue;
                        }
                    }
                    // The first character is upper-cased, so "z:" gives 'Z'.
                    char letter = char.ToUpper(setting.Driveletter[0]);
                    TelbevioDisk disk = new TelbevioDisk(setting, letter.ToString());
                    waitForm.Show();
                    // A null result means initialisation failed, and the drive is skipped.
                    if (disk.Init(waitForm) == null)
                    {
                        continue;
                    }
                    disks.Add(disk);
                    mounters.Add(new DriveMounter(setting, ElriBex.Telbevio.TelbevioDisk.Constants.VOLUME_LABEL, letter, setting.NetworkDrive, "", disk));
                }
                waitForm.Close();
                // Nothing is mounted, so the program exits without showing the form.
                if (disks.Count == 0)
                {
                    return;
                }

                TelbevioDiskForm form = new TelbevioDiskForm(disks);
                // Reading Handle creates the window handle, so BeginInvoke from the mounting
                // threads works even before Application.Run shows the form.
                IntPtr handle = form.Handle;
                int running = mounters.Count;
                foreach (DriveMounter mounter in mounters)
                {
                    // Copies the loop variable so each delegate captures its own mounter.
                    DriveMounter m = mounter;
                    Thread thread = new Thread(delegate()
                    {
                        m.MountDrive();
                        // Interlocked keeps concurrent finishes from being miscounted; with two
                        // mounters, the second to finish reaches 0 and closes the form.
                        if (Interlocked.Decrement(ref running) == 0)
                        {
                            // BeginInvoke runs Close on the UI thread instead of the mounting
                            // thread.
                            form.BeginInvoke(new MethodInvoker(form.Close));
                        }
                    });
                    thread.Name = "DriveMounter";
                    thread.Start();
                }
                // Main stays here until the form closes.
                Application.Run(form);
            }
        }
    }
}
