using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace TelbevioDisk.Tests
{
    public class ProgramTests
    {
        /// <summary>
        /// Runs the program as the README starts it, with a home folder of its own, and feeds the
        /// Dokan stand-in the commands. Returns what it printed.
        /// </summary>
        public static string RunProgram(string arguments, string home, params string[] commands)
        {
            Dictionary<string, string> environment = new Dictionary<string, string>();
            environment["HOME"] = home;
            Process process = Helpers.Start("TelbevioDisk.exe", arguments, environment);
            foreach (string command in commands)
            {
                process.StandardInput.WriteLine(command);
            }
            process.StandardInput.Close();
            string output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output.Replace("\r", "");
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

                string output = RunProgram("\"" + setting + "\"", Helpers.TempDir(),
                    "put " + local + " Z:\\docs\\b.txt", "ls Z:\\docs", "cat Z:\\docs\\b.txt", "exit");

                Assert.Contains("mounted Z:", output);
                Assert.Contains("a.txt\t5\t", output);
                Assert.Contains("b.txt\t21\t", output);
                Assert.Contains("put through the drive\n", output);
                Assert.DoesNotContain("error", output);
                Assert.Equal("put through the drive", File.ReadAllText(server.File("docs/b.txt")));
                Assert.Contains("Unmount", File.ReadAllText(Path.Combine(Path.GetDirectoryName(setting), "log.txt")));
            }
        }
    }
}
