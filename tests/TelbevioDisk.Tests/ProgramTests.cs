/*
 * End-to-end tests that start the drive executable as a child process, write console commands to
 * its standard input, and then check three things: what it printed, the log file next to the
 * setting file, and the files left on the test server and in the given home folder. RunProgram is
 * the shared driver. It pins HOME and LANG and closes stdin after the last command. It waits up to
 * a minute for the program to exit and returns the cleaned output.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using ElriBex.Telbevio.TelbevioDisk.Common;
using Xunit;

namespace TelbevioDisk.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the program as the README starts it, with a home folder of its own, and feeds the
        /// Dokan stand-in the commands. Returns what it printed.
        /// </summary>
        public static string RunProgram(string exe, string arguments, string home, params string[] commands)
        {
            Dictionary<string, string> environment = new Dictionary<string, string>();
            // HOME points the program at the caller's folder, so files the program puts on the
            // Desktop land in a throwaway directory.
            environment["HOME"] = home;
            // LANG=C fixes the locale, so the printed and logged messages match the English text
            // the tests assert.
            environment["LANG"] = "C";
            Process process = Helpers.Start(exe, arguments, environment);
            foreach (string command in commands)
            {
                process.StandardInput.WriteLine(command);
            }
            // Closing standard input marks the end of the commands; without it the program could
            // keep waiting and ReadToEnd below would never return.
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            // The output is read to the end before waiting, so a full pipe cannot stall the child.
            // The 60-second limit fails the test instead of hanging it.
            Assert.True(process.WaitForExit(60000));
            return Helpers.Clean(output);
        }

        [Fact]
        public void StartsMountsRoundTripsAFileAndUnmounts()
        {
            using (Server server = new Server())
            {
                Directory.CreateDirectory(server.File("docs"));
                File.WriteAllText(server.File("docs/a.txt"), "hello");
                string local = Path.Combine(Helpers.TempDir(), "local.txt");
                File.WriteAllText(local, "put through the drive");
                string setting = Helpers.Setting(server, "").SettingFile;

                // The commands run in order: upload the local file through drive Z, list the
                // folder, print the new file, then exit, which unmounts.
                string output = RunProgram("TelbevioDisk.exe", "\"" + setting + "\"", Helpers.TempDir(),
                    "put " + local + " Z:\\docs\\b.txt", "ls Z:\\docs", "cat Z:\\docs\\b.txt", "exit");

                Assert.Contains("mounted Z:", output);
                // Listing lines are tab-separated, starting with name and size: a.txt holds the 5
                // bytes of "hello" and b.txt the 21 characters of the uploaded text.
                Assert.Contains("a.txt\t5\t", output);
                Assert.Contains("b.txt\t21\t", output);
                Assert.Contains("put through the drive\n", output);
                Assert.DoesNotContain("error", output);
                Assert.Equal("put through the drive", File.ReadAllText(server.File("docs/b.txt")));
                // The unmount done on exit is confirmed through log.txt, written beside the
                // setting file.
                Assert.Contains("Unmount", File.ReadAllText(Path.Combine(Path.GetDirectoryName(setting), "log.txt")));
            }
        }

        [Fact]
        public void FailedUploadsTellWhyAndKeepTheLocalCopyOnTheDesktop()
        {
            // The server refuses the .exe extension and caps storage at 100 bytes, so the 200-byte
            // big.txt cannot fit.
            using (Server server = new Server("--refuse-ext", ".exe", "--quota", "100"))
            {
                Directory.CreateDirectory(server.File("docs"));
                string home = Helpers.TempDir();
                Directory.CreateDirectory(Path.Combine(home, "Desktop"));
                string dir = Helpers.TempDir();
                File.WriteAllText(Path.Combine(dir, "bad.exe"), "x");
                // The content of v.txt is what the server is expected to reject as a virus, per
                // the assertion below.
                File.WriteAllText(Path.Combine(dir, "v.txt"), @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*");
                File.WriteAllText(Path.Combine(dir, "big.txt"), new string('b', 200));
                DAVSetting setting = Helpers.Setting(server, "");

                RunProgram("TelbevioDisk.exe", "\"" + setting.SettingFile + "\"", home, "put " + dir + "/bad.exe Z:\\docs\\bad.exe",
                    "put " + dir + "/v.txt Z:\\docs\\v.txt", "put " + dir + "/big.txt Z:\\docs\\big.txt", "exit");

                string log = Helpers.Log(setting);
                Assert.Contains("ToolTip Save error: Could not save \"bad.exe\": Files with the extension \".exe\" cannot be stored on the server.\r\nThe local copy was saved on the Desktop.", log);
                Assert.Contains("ToolTip Save error: Virus found: EICAR-Test-File (v.txt)", log);
                Assert.Contains("ToolTip Save error: Could not save \"big.txt\": There is not enough space on the server.", log);
                // Each of the three refused uploads leaves its local copy on HOME's Desktop, and
                // none reaches the server folder. The names are sorted for a stable comparison.
                Assert.Equal(new string[] { "bad.exe", "big.txt", "v.txt" }, Directory.GetFiles(Path.Combine(home, "Desktop")).Select(Path.GetFileName).OrderBy(n => n).ToArray());
                Assert.Empty(Directory.GetFiles(server.File("docs")));
            }
        }
    }
}
