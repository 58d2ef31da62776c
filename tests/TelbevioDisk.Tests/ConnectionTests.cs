/*
 * Tests how a drive setting is read from an ini file, cloned and saved, and how connections sign
 * in, go through an HTTP proxy, check TLS certificates and bound their OPTIONS wait. xUnit creates
 * a new instance of the class for each test, so each test gets its own server process, and Dispose
 * kills it. Settings are built by Helpers.Setting or Helpers.SignedIn. Helpers.Run mounts them and
 * returns what the scripted commands printed. Some tests also start nginx, socat or openssl and
 * kill them in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using ElriBex.Common.Encryption;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.Connection.Exceptions;
using ElriBex.Telbevio.TelbevioDisk.Common;
using Xunit;

namespace TelbevioDisk.Tests
{
    /// <summary>
    /// Setting files, sign-in, proxy and TLS.
    /// </summary>
    public class ConnectionTests : IDisposable
    {
        /// <summary>
        /// The server is given the user alice:pw. The constructor then creates alice/sub and
        /// alice/a.txt, which holds one byte, for the tests to list and read.
        /// </summary>
        private Server server = new Server("--user", "alice:pw");

        public ConnectionTests()
        {
            Directory.CreateDirectory(server.File("alice/sub"));
            File.WriteAllText(server.File("alice/a.txt"), "a");
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Starts a program directly, not through the shell, with its error stream redirected. It
        /// then sleeps one second so the program can start listening; that sleep is the only wait
        /// before the caller connects to it.
        /// </summary>
        private static Process Daemon(string file, string arguments)
        {
            ProcessStartInfo start = new ProcessStartInfo(file, arguments);
            start.UseShellExecute = false;
            start.RedirectStandardError = true;
            Process process = Process.Start(start);
            Thread.Sleep(1000);
            return process;
        }

        [Fact]
        public void FindsClonesAndNamesSettingFiles()
        {
            // A missing setting file raises FileNotFoundException. Its message must equal
            // DAVSetting's resource text 2, which ResourceText loads, so the test does not
            // hard-code the wording.
            Assert.Equal(ResourceText(2), Assert.Throws<FileNotFoundException>(() => new DAVSetting("/nonexistent/disk9.ini")).Message);

            // Each extra line sets an option that the clone assertions below check. HTTPVersion =
            // 1 becomes HTTPVersion.VER10. EncryptKey is stored encrypted under its own key string
            // and must read back as plain k3y.
            DAVSetting setting = Helpers.SignedIn(server, "alice/", "ProxyAuth = True", "ProxyUsrAcc = p", "PacAddress = http://127.0.0.1:1/proxy.pac", "UploadDivideSize = 65536", "wrongusage = True",
                "HTTPVersion = 1", "StartUp = True", "EncryptKey = " + StringEncryption.EncryptString("k3y", "Telbevio Client EncryptKey"));
            // The clone keeps the paths, proxy user, password, key, HTTP version, log path and
            // drive letter Z (from Helpers.Setting). Its SettingFile is null, so the clone is not
            // tied to the ini file the original came from.
            DAVSetting clone = (DAVSetting)setting.Clone();
            Assert.Equal(setting.FullPath, clone.FullPath);
            Assert.Equal(setting.ServerRoot, clone.ServerRoot);
            Assert.Equal("p", clone.ProxyAuth.UsrAcc);
            Assert.Equal(setting.PacAddress, clone.PacAddress);
            Assert.Equal(65536, clone.UploadDivideSize);
            Assert.True(clone.Policy.WrongUsage);
            Assert.Equal("pw", clone.AuthInfo.Password);
            Assert.Equal("k3y", clone.EncryptKey);
            Assert.Equal(HTTPVersion.VER10, clone.HttpVersion);
            Assert.Equal(setting.LogManager.LogPath, clone.LogManager.LogPath);
            Assert.True(clone.Startup);
            Assert.Equal("Z", clone.Driveletter);
            Assert.Equal(setting.ReplacedTemporaryPath, clone.ReplacedTemporaryPath);
            Assert.Null(clone.SettingFile);

            string dir = ElriBex.Telbevio.TelbevioDisk.Common.Constants.ApplicationDataDir;
            Directory.CreateDirectory(dir);
            // GetEmptyFileName returns an unused setting file name in the application data folder.
            // After that name has been saved, the next call must return a different name.
            string first = DAVSetting.GetEmptyFileName();
            setting.Save(first);
            // A file in the same folder that is not a setting file must not appear in
            // GetAllSettingFiles.
            File.WriteAllText(dir + "notes.txt", "");
            try
            {
                Assert.NotEqual(first, DAVSetting.GetEmptyFileName());
                // Both sides are turned into full paths, so the match does not depend on how each
                // method forms its paths.
                Assert.Contains(Path.GetFullPath(first), DAVSetting.GetAllSettingFiles().Select(Path.GetFullPath));
                Assert.DoesNotContain(DAVSetting.GetAllSettingFiles(), f => f.EndsWith("notes.txt"));
            }
            finally
            {
                // Deleted even when an assertion fails, because the application data folder
                // outlives the test and is shared with later tests.
                File.Delete(first);
                File.Delete(dir + "notes.txt");
            }
        }

        /// <summary>
        /// Loads the resource table first, then returns the message with this id from DAVSetting's
        /// messages.
        /// </summary>
        private static string ResourceText(int id)
        {
            ElriBex.Telbevio.TelbevioDisk.Common.Constants.LoadResource();
            return ElriBex.Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), id);
        }

        [Fact]
        public void FindsTheServerRootAndTheStartFillsIt()
        {
            // A setting whose FullPath points into alice/sub still reports the server's own URL as
            // its root.
            Assert.Equal(server.Url, Helpers.SignedIn(server, "alice/sub").GetServerRoot());

            string home = Helpers.TempDir();
            // ServerRoot is left empty and the program itself is run on the setting file, whose
            // path is quoted. The drive must still mount Z: and read a.txt, so the start fills in
            // the root.
            string output = ProgramTests.RunProgram("TelbevioDisk.exe", "\"" + Helpers.SignedIn(server, "alice/", "ServerRoot = ").SettingFile + "\"", home, "cat Z:\\a.txt", "exit");
            Assert.Contains("mounted Z:", output);
            Assert.Contains("a\n", output);
        }

        [Fact]
        public void SignsInWithTheLowerCasedUserOfTheSetting()
        {
            // The server refuses ALICE in that exact case. The later listing shows a.txt and sub,
            // which exist only under alice. So the drive must have lowered the user name for
            // UserToLower and put it in place of ${user} in the folder.
            Assert.Throws<UnauthorizedException>(() => Helpers.Connect(server, "ALICE", "pw").IsDAVServer(server.Url));
            DAVSetting setting = Helpers.Setting(server, "${user}/", "IsAuthentication = True", "UsrAcc = ALICE", "UserToLower = True",
                "Password = " + StringEncryption.EncryptString("pw", "Telbevio Client"));
            string output = Helpers.Run(setting, "ls Z:\\", "exit");
            // A listing line is name, tab, size, tab, and more fields: a.txt has size 1 and the
            // folder sub has 0.
            Assert.Contains("a.txt\t1\t", output);
            Assert.Contains("sub\t0\t", output);
        }

        /// <summary>
        /// Mono and .NET never send a request for a loopback address through a proxy, so the drive
        /// names the server by a made-up host and nginx, as the proxy (with Basic auth), forwards
        /// every request to the server stand-in. The server here needs no sign-in: under Mono,
        /// Download and Upload lose the proxy's credentials when they also send the server's.
        /// </summary>
        [Fact]
        public void GoesThroughTheProxyOfTheSettingOrOfThePacFile()
        {
            using (Server server = new Server())
            {
                Directory.CreateDirectory(server.File("alice"));
                File.WriteAllText(server.File("alice/a.txt"), "a");
                File.WriteAllText(server.File("alice/c.txt"), "sent without a length");
                File.WriteAllText(server.File("alice/short.txt"), new string('x', 100));
                // A second listener answers every connection with a 200 that declares
                // Content-Length 100 but sends only 10 bytes and then closes. A GET routed here
                // tests how the drive handles a body that ends early.
                TcpListener cut = new TcpListener(IPAddress.Loopback, 0);
                cut.Start();
                Thread cutter = new Thread(delegate()
                {
                    while (true)
                    {
                        using (TcpClient client = cut.AcceptTcpClient())
                        {
                            // One read takes in the request before the answer is written, then the
                            // using block closes the connection.
                            client.GetStream().Read(new byte[65536], 0, 65536);
                            byte[] answer = System.Text.Encoding.ASCII.GetBytes("HTTP/1.0 200 OK\r\nContent-Length: 100\r\n\r\n0123456789");
                            client.GetStream().Write(answer, 0, answer.Length);
                        }
                    }
                });
                // Marked as background because its loop never ends, so it does not keep the test
                // process alive.
                cutter.IsBackground = true;
                cutter.Start();
                string dir = Helpers.TempDir();
                int port = Helpers.FreePort();
                // The server's loopback address and port. The proxy forwards to it and sets Host
                // to it, so the made-up host telbevio.test never has to resolve.
                string origin = "127.0.0.1:" + new Uri(server.Url).Port;
                // c.txt passes through SSI, so nginx sends that body without a Content-Length. For
                // short.txt, a GET goes to the cutting listener while other methods reach the
                // server. Every other path returns 407 with a Basic challenge unless
                // Proxy-Authorization equals the fixed value. Otherwise the request is forwarded
                // with that header cleared and its body streamed, not buffered.
                File.WriteAllText(Path.Combine(dir, "nginx.conf"), "pid nginx.pid; error_log error.log; events { }\n"
                    + "http { access_log access.log; client_body_temp_path .; proxy_temp_path .; server { listen 127.0.0.1:" + port + "; client_max_body_size 0;\n"
                    + "location = /alice/c.txt { proxy_pass http://" + origin + "; ssi on; ssi_types *; }\n"
                    + "location = /alice/short.txt { proxy_pass http://" + origin + "; if ($request_method = GET) { proxy_pass http://127.0.0.1:" + ((IPEndPoint)cut.LocalEndpoint).Port + "; } }\n"
                    + "location / { if ($http_proxy_authorization != \"Basic cHVzZXI6cHBhc3M=\") { add_header Proxy-Authenticate \"Basic realm=proxy\" always; return 407; }\n"
                    + "proxy_pass http://" + origin + "; proxy_set_header Host " + origin + "; proxy_set_header Proxy-Authorization \"\"; proxy_request_buffering off; } } }\n");
                // The server itself serves two PAC files: one names the proxy with DIRECT as a
                // fallback, the other returns only DIRECT.
                File.WriteAllText(server.File("proxy.pac"), "function FindProxyForURL(url, host) { return \"PROXY 127.0.0.1:" + port + "; DIRECT\"; }");
                File.WriteAllText(server.File("direct.pac"), "function FindProxyForURL(url, host) { return \"DIRECT\"; }");
                string local = Path.Combine(dir, "b.txt");
                File.WriteAllText(local, "b");
                // -p makes dir the prefix, so the relative pid, log and temp paths of the config
                // land there. daemon off keeps nginx in the foreground, so Kill stops it.
                Process proxy = Daemon("nginx", "-p \"" + dir + "\" -c nginx.conf -g \"daemon off;\"");
                try
                {
                    // The proxy password is encrypted under its own key string. Take(3) below
                    // keeps only FullPath, ServerRoot and Proxy, which drops the proxy
                    // credentials.
                    string[] remote = { "FullPath = http://telbevio.test/", "ServerRoot = http://telbevio.test/", "Proxy = True", "ProxyAuth = True", "ProxyUsrAcc = puser",
                        "ProxyPassword = " + StringEncryption.EncryptString("ppass", "Telbevio Client Proxy") };
                    string proxyAddress = "ProxyAddress = http://127.0.0.1:" + port + "/";
                    // Uploads b.txt, reads a.txt, opens a.txt for writing with no sharing (which
                    // sends a LOCK), holds it open five seconds, closes it, then reads c.txt,
                    // whose answer has no length.
                    string output = Helpers.Run(Helpers.Setting(server, "", remote.Concat(new string[] { proxyAddress }).ToArray()),
                        "put " + local + " Z:\\alice\\b.txt", "cat Z:\\alice\\a.txt", "open 1 Z:\\alice\\a.txt w -", (Action)delegate() { Thread.Sleep(5000); }, "close 1",
                        "cat Z:\\alice\\c.txt", "exit");
                    Assert.Contains("a\n", output);
                    Assert.Contains("sent without a length\n", output);
                    Assert.DoesNotContain("error", output);
                    Assert.Equal("b", File.ReadAllText(server.File("alice/b.txt")));
                    string log = File.ReadAllText(Path.Combine(dir, "access.log"));
                    // nginx logs each proxied request with its absolute URL. Each of these methods
                    // appearing with telbevio.test shows the drive sent it through the proxy.
                    foreach (string request in new string[] { "OPTIONS http://telbevio.test/", "PROPFIND http://telbevio.test/", "PUT http://telbevio.test/alice/b.txt", "GET http://telbevio.test/alice/a.txt", "LOCK http://telbevio.test/alice/a.txt" })
                    {
                        Assert.Contains("\"" + request, log);
                    }

                    // Runs in a task bounded to 60 seconds, so a read that waits for the 90
                    // missing bytes fails the test instead of hanging it. The 10 bytes that did
                    // arrive must still be printed.
                    System.Threading.Tasks.Task<string> shortRead = System.Threading.Tasks.Task.Run(() => Helpers.Run(Helpers.Setting(server, "", remote.Concat(new string[] { proxyAddress }).ToArray()),
                        "cat Z:\\alice\\short.txt", "exit"));
                    Assert.True(shortRead.Wait(60000));
                    Assert.Contains("0123456789\n", shortRead.Result);

                    // Without ProxyAuth, the proxy's 407 opens the sign-in dialog. AnswerSignIn
                    // fills in puser and ppass for the first two dialogs.
                    DAVSetting asks = Helpers.Setting(server, "", remote.Take(3).Concat(new string[] { proxyAddress }).ToArray());
                    Helpers.AnswerSignIn("puser", "ppass", 2);
                    Assert.Contains("a\n", Helpers.Run(asks, "cat Z:\\alice\\a.txt", "exit"));

                    // With AutoProxy the address comes from the PAC file, and GetProxyAddress
                    // returns it without a trailing slash.
                    DAVSetting auto = Helpers.Setting(server, "", remote.Concat(new string[] { "AutoProxy = True", "PacAddress = " + server.Url + "proxy.pac" }).ToArray());
                    Assert.Equal("http://127.0.0.1:" + port, auto.GetProxyAddress());
                    Assert.Contains("a\n", Helpers.Run(auto, "cat Z:\\alice\\a.txt", "exit"));
                    // A PAC that returns only DIRECT yields no proxy address, and Init on a disk
                    // for this setting returns null.
                    DAVSetting direct = Helpers.Setting(server, "", "Proxy = True", "AutoProxy = True", "PacAddress = " + server.Url + "direct.pac");
                    Assert.Null(direct.GetProxyAddress());
                    Assert.Null(new ElriBex.Telbevio.TelbevioDisk.TelbevioDisk(direct, "Z").Init(new System.Windows.Forms.Form()));
                }
                finally
                {
                    proxy.Kill();
                }
            }
        }

        [Fact]
        public void RefusesAnUntrustedCertificateUntilTheSettingAcceptsIt()
        {
            string dir = Helpers.TempDir();
            Process.Start("openssl", "req -x509 -newkey rsa:2048 -nodes -days 2 -subj /CN=127.0.0.1 -keyout \"" + dir + "/key.pem\" -out \"" + dir + "/cert.pem\"").WaitForExit();
            int port = Helpers.FreePort();
            // socat ends TLS on the port with that certificate and does not ask clients for one
            // (verify=0). It forks for each connection and passes plain traffic to the server's
            // port.
            Process tls = Daemon("socat", "OPENSSL-LISTEN:" + port + ",bind=127.0.0.1,reuseaddr,fork,verify=0,cert=" + dir + "/cert.pem,key=" + dir + "/key.pem TCP:127.0.0.1:" + new Uri(server.Url).Port);
            try
            {
                string url = "https://127.0.0.1:" + port + "/";
                WebDAVConnection con = Helpers.Connect(server, "alice", "pw");
                // The self-signed root fails the trust check, and the policy records UntrustRoot
                // as its last problem. Setting UntrustRoot on the same policy lets the same
                // request pass.
                Assert.Throws<TrustFailureException>(() => con.IsDAVServer(url));
                Assert.Equal(CustomCertificatePolicy.Problem.UntrustRoot, con.CertificatePolicy.LastProblem);
                con.CertificatePolicy.UntrustRoot = true;
                Assert.True(con.IsDAVServer(url));

                // In a setting, untrustroot = True has the same effect. CERFile loads the
                // certificate file as the client certificate, which is checked by its subject.
                DAVSetting setting = Helpers.SignedIn(server, "", "FullPath = " + url, "ServerRoot = " + url, "untrustroot = True", "CERFile = " + dir + "/cert.pem");
                Assert.Equal("CN=127.0.0.1", setting.Policy.ClientCertificate.Subject);
                Assert.Contains("a.txt\t1\t", Helpers.Run(setting, "ls Z:\\alice", "exit"));
            }
            finally
            {
                tls.Kill();
            }
        }

        [Fact]
        public void SendsTheHttpVersionOfTheSettingAndBoundsOptions()
        {
            // The server's log line carries the protocol version after the status. HTTPVersion 1
            // must send HTTP/1.0 and 0 must send HTTP/1.1. Listing different folders keeps the two
            // counts apart.
            Helpers.Run(Helpers.SignedIn(server, "", "HTTPVersion = 1"), "ls Z:\\alice", "exit");
            Assert.True(server.Requests("PROPFIND /alice 207 HTTP/1.0") > 0);
            Helpers.Run(Helpers.SignedIn(server, "", "HTTPVersion = 0"), "ls Z:\\alice\\sub", "exit");
            Assert.True(server.Requests("PROPFIND /alice/sub 207 HTTP/1.1") > 0);

            // This listener is started but never accepts, so connections open but no answer comes.
            // With OptionsTimeOut at 1000 ms, IsDAVServer must fail with ConnectFailureException
            // well inside ten seconds.
            TcpListener silent = new TcpListener(IPAddress.Loopback, 0);
            silent.Start();
            WebDAVConnection con = Helpers.Connect(server, "alice", "pw");
            con.OptionsTimeOut = 1000;
            Stopwatch watch = Stopwatch.StartNew();
            Assert.Throws<ConnectFailureException>(() => con.IsDAVServer("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/"));
            Assert.True(watch.ElapsedMilliseconds < 10000);
            silent.Stop();
        }
    }
}
