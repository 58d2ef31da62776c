/*
 * Supplies the parts the tests share: a server process over a temporary folder, settings written
 * as ini files, direct connections, and Run, which mounts a setting and feeds it a script. Server
 * starts the server under mono and waits for its serving line. A background thread then stores
 * each later output line, and Requests counts those lines by prefix. Run puts a ScriptReader on
 * Console.In and a StringWriter on Console.Out around MountDrive, so the drive reads commands line
 * by line and its printed results come back as a string. Parallel test runs are disabled for the
 * assembly, so this process-wide console swap never overlaps between tests.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.Connection.Log;
using ElriBex.Telbevio.TelbevioDisk;
using ElriBex.Telbevio.TelbevioDisk.Common;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TelbevioDisk.Tests
{
    /// <summary>
    /// The server stand-in over a temporary folder, on a free port of 127.0.0.1.
    /// </summary>
    public sealed class Server : IDisposable
    {
        /// <summary>
        /// Created by the field initializer, before the constructor uses it in the server's
        /// arguments.
        /// </summary>
        public readonly string Root = Helpers.TempDir();
        public readonly string Url;
        private Process process;

        public Server(params string[] options)
        {
            int port = Helpers.FreePort();
            Url = "http://127.0.0.1:" + port + "/";
            process = Helpers.Start("TelbevioServer.exe", "--root \"" + Root + "\" --port " + port + " " + string.Join(" ", options), null);
            // The first output line must start with serving. Reading it also blocks until the
            // server is up, before any test uses Url.
            Assert.StartsWith("serving", process.StandardOutput.ReadLine());
            // Each later line is a request log line. It is stored under a lock because Requests
            // reads the list from the test thread.
            Thread reader = new Thread(delegate()
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    lock (requests)
                    {
                        requests.Add(line);
                    }
                }
            });
            reader.IsBackground = true;
            reader.Start();
        }

        private List<string> requests = new List<string>();

        /// <summary>
        /// How many requests the server has answered whose log line ("METHOD /path STATUS") starts so.
        /// </summary>
        public int Requests(string start)
        {
            // Gives the reader thread time to store the log lines of requests that were just
            // answered before they are counted.
            Thread.Sleep(300);
            lock (requests)
            {
                return requests.FindAll(r => r.StartsWith(start)).Count;
            }
        }

        public string File(string relativePath)
        {
            return Path.Combine(Root, relativePath);
        }

        public void Dispose()
        {
            // Waits for the exit after Kill, so the server is gone before the next test starts its
            // own.
            process.Kill();
            process.WaitForExit();
        }
    }

    public static class Helpers
    {
        /// <summary>
        /// The drive that Run mounted last.
        /// </summary>
        public static ElriBex.Telbevio.TelbevioDisk.TelbevioDisk Disk;

        public static int FreePort()
        {
            // Binding port 0 makes the system choose a free loopback port, which is read and
            // released for the caller to use.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static string TempDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tdtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static Process Start(string exe, string arguments, Dictionary<string, string> environment)
        {
            // Runs the executable under mono by its full path in the test output folder.
            // MONO_IOMAP=all lets mono resolve Windows-style paths and mismatched letter case.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, exe) + "\" " + arguments);
            start.UseShellExecute = false;
            start.RedirectStandardInput = true;
            start.RedirectStandardOutput = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            if (environment != null)
            {
                foreach (KeyValuePair<string, string> e in environment)
                {
                    start.EnvironmentVariables[e.Key] = e.Value;
                }
            }
            return Process.Start(start);
        }

        public static WebDAVConnection Connect(Server server, string user, string password)
        {
            // A null user leaves the connection without any credential.
            WebDAVConnection con = new WebDAVConnection(new CustomCertificatePolicy(), new LogManager(), "tests");
            if (user != null)
            {
                AuthInfomation auth = new AuthInfomation();
                auth.UsrAcc = user;
                auth.Password = password;
                con.AddCredential(auth);
            }
            return con;
        }

        /// <summary>
        /// A setting file for the server, with its own temporary folder and a log at level 3.
        /// </summary>
        public static DAVSetting Setting(Server server, string folder, params string[] lines)
        {
            // Each setting gets its own folder holding the ini file, the log and the temp folder.
            // The GUID display name keeps drives apart.
            string dir = TempDir();
            string file = Path.Combine(dir, "disk1.ini");
            List<string> all = new List<string>();
            all.Add("FullPath = " + server.Url + folder);
            all.Add("ServerRoot = " + server.Url);
            all.Add("DisplayName = test-" + Guid.NewGuid().ToString("N"));
            all.Add("DriveLetter = Z");
            all.Add("LogOutput = True");
            all.Add("LogLevel = 3");
            all.Add("LogPath = " + Path.Combine(dir, "log.txt"));
            all.Add("TemporaryPath = " + Path.Combine(dir, "tmp"));
            // The caller's lines follow the defaults. Tests give FullPath or ServerRoot again here
            // and expect those later values to take effect.
            all.AddRange(lines);
            System.IO.File.WriteAllLines(file, all.ToArray());
            return new DAVSetting(file);
        }

        /// <summary>
        /// A setting that signs in as alice with the password pw.
        /// </summary>
        public static DAVSetting SignedIn(Server server, string folder, params string[] lines)
        {
            // The password is encrypted under the key string that the setting reads it with.
            List<string> all = new List<string>(new string[] { "IsAuthentication = True", "UsrAcc = alice", "Password = " + ElriBex.Common.Encryption.StringEncryption.EncryptString("pw", "Telbevio Client") });
            all.AddRange(lines);
            return Setting(server, folder, all.ToArray());
        }

        /// <summary>
        /// Answers the sign-in dialogs that open within a minute: OK with the user ID and password
        /// for the first dialogs up to times, Cancel for any after them.
        /// </summary>
        public static void AnswerSignIn(string user, string password, int times)
        {
            // Polls every 100 ms, 600 times. A dialog is answered only once its handle exists, and
            // only once, since it is then kept in answered. Its place in that list decides OK or
            // Cancel: with times 2, a third dialog is cancelled. Filling the first two text boxes
            // and clicking go through BeginInvoke onto the form's own thread.
            Thread answer = new Thread(delegate()
            {
                List<Form> answered = new List<Form>();
                for (int i = 0; i < 600; i++)
                {
                    Thread.Sleep(100);
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (form is ElriBex.Telbevio.TelbevioDisk.Common.Forms.DAVAuth && form.IsHandleCreated && !answered.Contains(form))
                        {
                            answered.Add(form);
                            bool ok = answered.Count <= times;
                            form.BeginInvoke((MethodInvoker)delegate()
                            {
                                TextBox[] boxes = form.Controls.OfType<TextBox>().ToArray();
                                boxes[0].Text = user;
                                boxes[1].Text = password;
                                ((Button)(ok ? form.AcceptButton : form.CancelButton)).PerformClick();
                            });
                        }
                    }
                }
            });
            answer.IsBackground = true;
            answer.Start();
        }

        public static string Log(DAVSetting setting)
        {
            // Opened with ReadWrite sharing, so the log can be read while the logger still holds
            // it open for writing.
            using (FileStream stream = new FileStream(setting.LogManager.LogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                return new StreamReader(stream).ReadToEnd();
            }
        }

        /// <summary>
        /// Mounts the setting as the program does (TelbevioDisk, Init, DriveMounter) and feeds the
        /// Dokan stand-in the script; an Action in the script runs between two commands. Returns
        /// what the stand-in printed.
        /// </summary>
        public static string Run(DAVSetting setting, params object[] script)
        {
            // Both resource tables are loaded before the disk is made, and Init must return
            // non-null for the mount to go on.
            ElriBex.Telbevio.TelbevioDisk.Constants.LoadResource();
            ElriBex.Telbevio.TelbevioDisk.Common.Constants.LoadResource();
            ElriBex.Telbevio.TelbevioDisk.TelbevioDisk disk = new ElriBex.Telbevio.TelbevioDisk.TelbevioDisk(setting, "Z");
            Assert.NotNull(disk.Init(new System.Windows.Forms.Form()));
            Disk = disk;
            TextReader savedIn = Console.In;
            TextWriter savedOut = Console.Out;
            StringWriter output = new StringWriter();
            try
            {
                Console.SetIn(new ScriptReader(script));
                Console.SetOut(output);
                new DriveMounter(setting, "test", 'Z', false, "", disk).MountDrive();
            }
            finally
            {
                // Restored in finally so a failing mount does not leave the console redirected for
                // later tests.
                Console.SetIn(savedIn);
                Console.SetOut(savedOut);
            }
            return Clean(output.ToString());
        }

        /// <summary>
        /// The stand-in's output without carriage returns and without the type and length of each
        /// response, which Download prints on the console too.
        /// </summary>
        public static string Clean(string output)
        {
            // Drops every carriage return, then each whole Content type or Content length line, so
            // outputs can be matched with plain newlines.
            return System.Text.RegularExpressions.Regex.Replace(output.Replace("\r", ""), "Content (type|length): .*\n", "");
        }

        private class ScriptReader : TextReader
        {
            private Queue<object> script;

            public ScriptReader(object[] script)
            {
                this.script = new Queue<object>(script);
            }

            public override string ReadLine()
            {
                // Every Action at the head of the queue runs before the next command is returned,
                // so an Action placed between two commands runs after the first has finished.
                while (script.Count > 0 && script.Peek() is Action)
                {
                    ((Action)script.Dequeue())();
                }
                // Returns null once the queue is empty, which tells a TextReader's caller that
                // input has ended.
                return script.Count > 0 ? (string)script.Dequeue() : null;
            }
        }
    }
}
