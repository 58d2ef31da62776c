/*
 * Runs the drive program through Helpers against a per-test server with one user account. The
 * constructor builds a fixed tree: a file plus a subfolder holding another file. Dispose shuts the
 * server down, together with any explorer process. Commands prefixed with @ and a process id are
 * attributed to that process, which Named creates under a chosen name. The tests cover the
 * local-only store of a root mount, per-application extension rules from the config, moving
 * Explorer deletes into a trash folder, and debug output and cleanup at unmount.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.TelbevioDisk.Common;
using Xunit;

namespace TelbevioDisk.Tests
{
    /// <summary>
    /// The virtual store, access controls, trash box, debug output and unmount.
    /// </summary>
    public class StoreTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own server and tree.
        /// </summary>
        private Server server = new Server("--user", "alice:pw");
        /// <summary>
        /// Set only by the trash test; Dispose kills it so the long-sleeping process does not
        /// outlive the test.
        /// </summary>
        private Process explorer;

        public StoreTests()
        {
            Directory.CreateDirectory(server.File("alice/sub"));
            File.WriteAllText(server.File("alice/a.txt"), "a");
            File.WriteAllText(server.File("alice/sub/x.txt"), "x");
        }

        public void Dispose()
        {
            if (explorer != null)
            {
                explorer.Kill();
            }
            server.Dispose();
        }

        /// <summary>
        /// A process with the given name (a copy of sleep), for the stand-in's @PID prefix.
        /// </summary>
        public static Process Named(string name)
        {
            string file = Path.Combine(Helpers.TempDir(), name);
            File.Copy("/bin/sleep", file);
            // The copy must be made executable before it can start. Its 300-second sleep outlasts
            // the commands of a test.
            Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
            return Process.Start(file, "300");
        }

        [Fact]
        public void KeepsTopLevelNamesTheServerLacksInTheLocalStoreOfARootMount()
        {
            string local = Path.Combine(Helpers.TempDir(), "l.txt");
            File.WriteAllText(local, "local only");
            // Signed in at the server root (empty second argument), a top-level name the server
            // lacks, mine, is kept locally. The file inside it reads back through cat and the mv
            // fails with -5; after rm and rmdir, the final listing no longer shows mine.
            string output = Helpers.Run(Helpers.SignedIn(server, ""),
                "mkdir Z:\\mine", "put " + local + " Z:\\mine\\l.txt", "ls Z:\\", "cat Z:\\mine\\l.txt",
                "mv Z:\\mine\\l.txt Z:\\mine\\m.txt", "rm Z:\\mine\\l.txt", "rmdir Z:\\mine", "ls Z:\\", "exit");

            // Splitting on the cat output separates the first listing from everything printed
            // after it.
            string[] roots = output.Split(new string[] { "local only\n" }, StringSplitOptions.None);
            Assert.Contains("mine\t0\t", roots[0]);
            Assert.Contains("alice\t0\t", roots[0]);
            Assert.Contains("error MoveFile -5\n", roots[1]);
            Assert.DoesNotContain("mine", roots[1]);
            // None of these operations may reach the server as MKCOL, PUT, MOVE or DELETE.
            Assert.Equal(0, server.Requests("MKCOL") + server.Requests("PUT") + server.Requests("MOVE") + server.Requests("DELETE"));

            // With the user's folder mounted instead, the same mkdir creates the folder on the
            // server.
            output = Helpers.Run(Helpers.SignedIn(server, "alice/"), "mkdir Z:\\mine", "exit");
            Assert.True(Directory.Exists(server.File("alice/mine")));
        }

        [Fact]
        public void AppliesThePerApplicationRulesOfTheConfiguration()
        {
            string dir = Helpers.TempDir();
            foreach (string file in new string[] { "TelbevioDisk.exe", "log4net.dll" })
            {
                // The program and log4net are copied to a private folder, so an edited config can
                // sit beside them without changing the shared one.
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, file), Path.Combine(dir, file));
            }
            // Two rules are added: reader may read .txt and has no access to .bin, and blocked has
            // no access to any extension.
            File.WriteAllText(Path.Combine(dir, "TelbevioDisk.exe.config"), File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TelbevioDisk.exe.config")).Replace("</applications>",
                "<application name=\"reader\"><extensions><extension extension=\".txt\" access=\"read\" /><extension extension=\".bin\" access=\"none\" /></extensions></application>"
                + "<application name=\"blocked\"><extensions><extension extension=\"*\" access=\"none\" /></extensions></application></applications>"));
            File.WriteAllText(server.File("alice/b.bin"), "b");
            Process reader = Named("reader");
            Process blocked = Named("blocked");
            DAVSetting setting = Helpers.SignedIn(server, "");
            try
            {
                string output = ProgramTests.RunProgram(Path.Combine(dir, "TelbevioDisk.exe"), "\"" + setting.SettingFile + "\"", Helpers.TempDir(),
                    "mkdir Z:\\mine", "@" + reader.Id + " ls Z:\\mine", "@" + reader.Id + " cat Z:\\alice\\a.txt", "@" + reader.Id + " write Z:\\alice\\a.txt 0 b",
                    "@" + reader.Id + " cat Z:\\alice\\b.bin", "@" + blocked.Id + " cat Z:\\alice\\a.txt", "rmdir Z:\\mine", "exit");

                // Expected in order: reader's listing fails, reader's read of a.txt prints "a",
                // then reader's write, reader's open of b.bin and blocked's read of a.txt all
                // fail. The denial is also logged as a ToolTip.
                Assert.Contains("error OpenDirectory -5\na\nerror CreateFile -5\nerror CreateFile -5\nerror CreateFile -5\n", output);
                Assert.Contains("ToolTip Access restricted: \"a.txt\" cannot be opened by this application.", Helpers.Log(setting));
            }
            finally
            {
                reader.Kill();
                blocked.Kill();
            }
        }

        [Fact]
        public void MovesExplorerDeletesIntoTheTrashAndGuardsIt()
        {
            explorer = Named("explorer");
            string e = "@" + explorer.Id + " ";
            File.WriteAllText(server.File("alice/c.txt"), "c");
            string local = Path.Combine(Helpers.TempDir(), "a.txt");
            File.WriteAllText(local, "second a");
            // The trash options come in as extra setting lines: the trash is on and items expire
            // after 30 days.
            string output = Helpers.Run(Helpers.SignedIn(server, "", "UseTrashBox = True", "TrashBoxExpire = 30"),
                e + "rm Z:\\alice\\a.txt", "put " + local + " Z:\\alice\\a.txt", e + "rm Z:\\alice\\a.txt", e + "rmdir Z:\\alice\\sub",
                e + "rm Z:\\alice\\ごみ箱\\a(1).txt", "mv Z:\\alice\\ごみ箱 Z:\\alice\\trash", e + "rmdir Z:\\alice\\ごみ箱",
                e + "rm Z:\\alice\\ごみ箱\\desktop.ini", "ls Z:\\alice\\ごみ箱", "exit");

            // Renaming the trash folder, removing it, and deleting its desktop.ini are each
            // refused with -5.
            Assert.Contains("error MoveFile -5\nerror DeleteDirectory -5\nerror DeleteFile -5\n", output);
            Assert.Contains("desktop.ini\t", output);
            // The first deleted a.txt keeps its content and name in the trash, the deleted
            // subfolder keeps its file, and the rm on a(1).txt leaves no such file.
            Assert.Equal("a", File.ReadAllText(server.File("alice/ごみ箱/a.txt")));
            Assert.True(File.Exists(server.File("alice/ごみ箱/sub/x.txt")));
            Assert.False(File.Exists(server.File("alice/ごみ箱/a(1).txt")));
            WebDAVConnection con = Helpers.Connect(server, "alice", "pw");
            // The trash folder carries a read-only marker property, and each moved item carries an
            // expire date TrashBoxExpire days ahead.
            Assert.Equal("1", con.GetItemProperty(server.Url + "alice/ごみ箱", "telbeviodisk-readonly", "http://www.vendor.example/telbevio/"));
            Assert.Equal(DateTime.Now.AddDays(30).Date, DateTime.Parse(con.GetItemProperty(server.Url + "alice/ごみ箱/a.txt", "expire", WebDAVConnection.TELBEVIO_NAMESPACE)).Date);

            // With TrashBoxExpire at -1, c.txt is still moved into the trash. After the next
            // listing of the trash folder it is gone from the server, and three entries remain.
            Helpers.Run(Helpers.SignedIn(server, "", "UseTrashBox = True", "TrashBoxExpire = -1"), e + "rm Z:\\alice\\c.txt", "exit");
            Assert.True(File.Exists(server.File("alice/ごみ箱/c.txt")));
            Hashtable trash = con.GetFileList(server.Url + "alice/ごみ箱", server.Url);
            Assert.False(File.Exists(server.File("alice/ごみ箱/c.txt")));
            Assert.Equal(3, trash.Count);
        }

        [Fact]
        public void WritesDebugInformationAndCleansUpAtUnmount()
        {
            string desktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            Directory.CreateDirectory(desktop);
            // The debug file goes to the current user's Desktop under a name holding the drive
            // letter. Any old copy is deleted first, so the read below sees only this run's
            // output.
            string debug = Path.Combine(desktop, "TelbevioDisk[Z]Debug.txt");
            File.Delete(debug);
            string driveInf = ElriBex.Telbevio.TelbevioDisk.Common.Constants.ApplicationDataDir + "drive_Z.inf";
            // With LogLevel 2, the log checks at the end find INFO lines and no DEBUG lines.
            DAVSetting setting = Helpers.SignedIn(server, "", "LogLevel = 2");
            string cache = Path.Combine(Path.GetDirectoryName(setting.SettingFile), "tmp", "BMST Client AP", "Cache");
            bool during = false;
            // The delegate runs between commands while handle 1 still has a.txt open. So the drive
            // info file and the cache file exist at that point, and the debug output lists a.txt
            // under its mapping, lock and write sections.
            Helpers.Run(setting, "cat Z:\\alice\\a.txt", "open 1 Z:\\alice\\a.txt rw r",
                (Action)delegate()
                {
                    Helpers.Disk.OutputDebugInformation();
                    during = File.Exists(driveInf) && File.Exists(Path.Combine(cache, "Z_disk1"));
                },
                "close 1", "exit");

            string text = File.ReadAllText(debug);
            File.Delete(debug);
            Assert.True(during);
            Assert.Contains("[contentFileMapping]\n" + server.Url + "alice/a.txt:1:1:", text.Replace("\r", ""));
            Assert.Contains("[LockInfo]\n" + server.Url + "alice/a.txt:Count: 1", text.Replace("\r", ""));
            Assert.Contains("[WriteFileInfo]\n" + server.Url + "alice/a.txt:Name:\\alice\\a.txt", text.Replace("\r", ""));
            Assert.Contains("[FolderOperateInfo Operate]", text);
            // After exit, the cache folder and the drive info file are removed, and the log
            // repository named after the display name has no appenders left.
            Assert.False(Directory.Exists(cache));
            Assert.False(File.Exists(driveInf));
            Assert.Empty(log4net.LogManager.GetRepository(setting.DisplayName).GetAppenders());
            string log = Helpers.Log(setting);
            Assert.Contains("INFO  WebDAVConnection     - PROPFIND " + server.Url + "alice/a.txt", log);
            Assert.Contains("INFO  TelbevioDisk         - Unmount", log);
            Assert.DoesNotContain("DEBUG", log);
        }
    }
}
