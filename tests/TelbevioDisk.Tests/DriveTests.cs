/*
 * Tests the file operations of a mounted drive: listing and its cache, small and large reads,
 * whole and divided uploads, partial writes and truncation, attributes and times, folders, server
 * locks, free space and encrypted storage. Each test gets a new server with a quota of 100000000
 * bytes, docs/a.txt holding the 11 bytes hello world, and its own local temp folder. Helpers.Run
 * mounts the setting on Z and runs a script of commands. Results, including lines of the form
 * error, operation, code, are matched in the printed output. Actions in the script change server
 * files, take counts or wait between commands.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using ElriBex.Common.Encryption;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.Connection.Container;
using ElriBex.Telbevio.TelbevioDisk.Common;
using ElriBex.Telbevio.TelbevioDisk.Control;
using Xunit;

namespace TelbevioDisk.Tests
{
    /// <summary>
    /// The drive's file jobs, mounted as the program joins it and driven through the Dokan stand-in.
    /// </summary>
    public class DriveTests : IDisposable
    {
        /// <summary>
        /// --quota sets the total that df must report in ShowsTheQuotaOrTheLocalDisk.
        /// </summary>
        private Server server = new Server("--quota", "100000000");
        private string local = Helpers.TempDir();

        public DriveTests()
        {
            Directory.CreateDirectory(server.File("docs/sub"));
            File.WriteAllText(server.File("docs/a.txt"), "hello world");
        }

        public void Dispose()
        {
            server.Dispose();
        }

        /// <summary>
        /// Writes the bytes to a file in this test's local folder and returns its path for put
        /// commands.
        /// </summary>
        private string Local(string name, byte[] content)
        {
            string path = Path.Combine(local, name);
            File.WriteAllBytes(path, content);
            return path;
        }

        /// <summary>
        /// A script step that pauses between two commands. Wait(61) lets the cache lifetime run
        /// out, which these tests take to be under 61 seconds, so the next command goes to the
        /// server again.
        /// </summary>
        private static Action Wait(int seconds)
        {
            return delegate() { Thread.Sleep(seconds * 1000); };
        }

        [Fact]
        public void ListsFromTheServerThenFromTheCacheUntilItsLifetimeEnds()
        {
            int before = 0;
            // mark prints -- between commands, so the output splits into one part per ls. The
            // count taken before adding new.txt must not grow on the repeated ls of docs, so that
            // listing came from the cache.
            Action mark = delegate() { Console.WriteLine("--"); };
            string output = Helpers.Run(Helpers.Setting(server, ""),
                "ls Z:\\", mark, "ls Z:\\docs",
                (Action)delegate()
                {
                    before = server.Requests("PROPFIND /docs ");
                    File.WriteAllText(server.File("docs/new.txt"), "new");
                },
                mark, "ls Z:\\docs",
                (Action)delegate() { Assert.Equal(before, server.Requests("PROPFIND /docs ")); },
                mark, Wait(61), "ls Z:\\docs", "exit");

            // Four parts: the root, docs, docs from the cache, and docs after the lifetime ended.
            string[] listings = output.Split(new string[] { "--\n" }, StringSplitOptions.None);
            Assert.Equal(4, listings.Length);
            Assert.Contains("docs\t0\t", listings[0]);
            Assert.Contains("\tDirectory\n", listings[0]);
            Assert.Contains("sub\t0\t", listings[1]);
            // A file line is name, size, last write time in local time, and attributes.
            Assert.Contains("a.txt\t11\t" + File.GetLastWriteTime(server.File("docs/a.txt")).ToString("yyyy-MM-dd HH:mm:ss") + "\tNormal", listings[1]);
            Assert.DoesNotContain("new.txt", listings[2]);
            Assert.Contains("new.txt\t3\t", listings[3]);
        }

        [Fact]
        public void ReadsSmallAndLargeFilesAndNewContentAfterTheLifetime()
        {
            // Slightly over 9 MiB from a fixed seed. The download must use at least two ranged
            // GETs, each answered 206, and rebuild the exact bytes.
            byte[] big = new byte[9 * 1024 * 1024 + 100];
            new Random(3).NextBytes(big);
            File.WriteAllBytes(server.File("docs/big.bin"), big);
            string copy = Path.Combine(local, "big.out");
            string output = Helpers.Run(Helpers.Setting(server, ""),
                "get Z:\\docs\\big.bin " + copy, "cat Z:\\docs\\a.txt",
                (Action)delegate() { File.WriteAllText(server.File("docs/a.txt"), "HELLO WORLD"); },
                "cat Z:\\docs\\a.txt", Wait(61), "cat Z:\\docs\\a.txt", "exit");

            Assert.Equal(big, File.ReadAllBytes(copy));
            Assert.True(server.Requests("GET /docs/big.bin 206") >= 2);
            // The second cat still shows the cached old text. Only the cat after the lifetime
            // shows the new content.
            Assert.Contains("hello world\nhello world\nHELLO WORLD\n", output);
        }

        [Fact]
        public void CreatesAndOverwritesFilesWholeAndInParts()
        {
            // 200000 bytes with UploadDivideSize 65536 gives four parts: three of 65536 and one of
            // 3392. The server must see exactly four PUTs, and the earlier upload of first must be
            // overwritten by second.
            byte[] data = new byte[200000];
            new Random(5).NextBytes(data);
            string file = Local("data.bin", data);
            string output = Helpers.Run(Helpers.Setting(server, "", "UploadDivideSize = 65536"),
                "put " + Local("one.txt", Encoding.UTF8.GetBytes("first")) + " Z:\\docs\\b.txt",
                "put " + Local("two.txt", Encoding.UTF8.GetBytes("second")) + " Z:\\docs\\b.txt",
                "put " + file + " Z:\\docs\\data.bin", "cat Z:\\docs\\b.txt", "exit");

            Assert.DoesNotContain("error", output);
            Assert.Contains("second\n", output);
            Assert.Equal("second", File.ReadAllText(server.File("docs/b.txt")));
            Assert.Equal(data, File.ReadAllBytes(server.File("docs/data.bin")));
            Assert.Equal(4, server.Requests("PUT /docs/data.bin "));

            string copy = Path.Combine(local, "odd.out");
            // With 100000 the file splits into exactly two full parts and no short last part. The
            // round trip must match both on the server and when read back.
            output = Helpers.Run(Helpers.Setting(server, "", "UploadDivideSize = 100000"), "put " + file + " Z:\\docs\\odd.bin", "get Z:\\docs\\odd.bin " + copy, "exit");
            Assert.DoesNotContain("error", output);
            Assert.Equal(data, File.ReadAllBytes(server.File("docs/odd.bin")));
            Assert.Equal(data, File.ReadAllBytes(copy));
        }

        [Fact]
        public void WritesPartOfAFileAndTruncates()
        {
            // write at offset 6 turns world into THERE. Truncating to 5 leaves hello, and
            // truncating to 7 extends it with two zero bytes, as the server file shows.
            string output = Helpers.Run(Helpers.Setting(server, ""),
                "write Z:\\docs\\a.txt 6 THERE", "cat Z:\\docs\\a.txt",
                "truncate Z:\\docs\\a.txt 5", "cat Z:\\docs\\a.txt", "truncate Z:\\docs\\a.txt 7", "exit");

            Assert.Contains("hello THERE\nhello\n", output);
            Assert.Equal("hello\0\0", File.ReadAllText(server.File("docs/a.txt")));
        }

        [Fact]
        public void ChangesAttributesAndTimesThatStayAfterARestart()
        {
            DAVSetting setting = Helpers.Setting(server, "");
            // The attributes and time are set through one mount and read back through a new
            // setting and mount, so they must be stored on the server and not only in the cache.
            string output = Helpers.Run(setting, "attrib +r +h Z:\\docs\\a.txt", "touch Z:\\docs\\a.txt 2020-01-02T03:04:05", "exit");
            Assert.DoesNotContain("error", output);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), File.GetLastWriteTime(server.File("docs/a.txt")));

            output = Helpers.Run(Helpers.Setting(server, ""), "stat Z:\\docs\\a.txt", "write Z:\\docs\\a.txt 0 x", "attrib -r -h Z:\\docs\\a.txt", "stat Z:\\docs\\a.txt", "exit");
            Assert.Contains("a.txt\t11\t2020-01-02 03:04:05\tReadOnly, Hidden\t", output);
            // While ReadOnly is set the write is refused with -5. After attrib -r -h, the later
            // stat no longer shows Hidden.
            Assert.Contains("error CreateFile -5\n", output);
            Assert.DoesNotContain("Hidden", output.Substring(output.IndexOf("error CreateFile -5\n")));
        }

        [Fact]
        public void MakesMovesAndRemovesFilesAndFolders()
        {
            File.WriteAllText(server.File("docs/sub/c.txt"), "c");
            // Creating an existing folder fails, and so does creating one under a missing parent.
            // A move onto an existing file fails without -f and succeeds with it. sub cannot be
            // removed until c.txt is gone. Opening new with del removes it at close.
            string output = Helpers.Run(Helpers.Setting(server, ""),
                "mkdir Z:\\docs\\new", "mkdir Z:\\docs\\new", "mkdir Z:\\docs\\none\\x",
                "mv Z:\\docs\\a.txt Z:\\docs\\new\\b.txt", "cat Z:\\docs\\new\\b.txt",
                "ls Z:\\docs\\sub", "mv Z:\\docs\\new\\b.txt Z:\\docs\\sub\\c.txt", "mv -f Z:\\docs\\new\\b.txt Z:\\docs\\sub\\c.txt",
                "rmdir Z:\\docs\\sub", "rm Z:\\docs\\sub\\c.txt", "rmdir Z:\\docs\\sub",
                "open 1 Z:\\docs\\new del rwd", "close 1", "exit");

            Assert.Contains("error CreateDirectory -183\nerror CreateDirectory -3\nhello world\n", output);
            Assert.Contains("error MoveFile -183\nerror DeleteDirectory -145\n", output);
            Assert.False(Directory.Exists(server.File("docs/sub")));
            Assert.False(Directory.Exists(server.File("docs/new")));
            Assert.False(File.Exists(server.File("docs/a.txt")));
        }

        [Fact]
        public void LocksOnTheServerWhileOpenAndRefusesConflictingOpens()
        {
            File.WriteAllText(server.File("docs/other.txt"), "o");
            // A separate connection with no sign-in takes a 60-second exclusive write lock on
            // other.txt, so the drive's later open of that file must fail.
            WebDAVConnection other = Helpers.Connect(server, null, null);
            LockDiscovery foreign;
            other.FileLock(server.Url + "docs/other.txt", 60, false, LockFileAccess.Write, LockFileShare.None, null, out foreign);
            int locks = 0;
            // open 1, sharing nothing, locks a.txt once, and the cat that opens it again is
            // refused. open 2 shares reading, so cat works. open 3 fails on the foreign lock. Both
            // drive locks on a.txt are released, one at close and one at exit.
            string output = Helpers.Run(Helpers.Setting(server, ""),
                "open 1 Z:\\docs\\a.txt w -", Wait(5),
                (Action)delegate() { locks = server.Requests("LOCK /docs/a.txt 200"); },
                "cat Z:\\docs\\a.txt", "close 1", "open 2 Z:\\docs\\a.txt w r", "cat Z:\\docs\\a.txt", "open 3 Z:\\docs\\other.txt w r",
                Wait(5), "exit");

            Assert.Equal(1, locks);
            Assert.Contains("opened 1\nerror CreateFile -32\nclosed 1\nopened 2\nhello world\nerror CreateFile -32\n", output);
            Assert.Equal(2, server.Requests("UNLOCK /docs/a.txt 204"));
        }

        [Fact]
        public void TakesNoServerLockForAFileClosedWhileItsLockWaited()
        {
            // Drives the lock and operation controllers directly instead of through a mount, so
            // the order of close and lock can be set by hand.
            OperateControler operate = new OperateControler("Operate", "tests");
            LockControler locks = new LockControler(Helpers.Connect(server, null, null), operate, "Z", "tests");
            string path = server.Url + "docs/a.txt";
            locks.Lock(null, path, LockScope.Exclusive, LockFileAccess.Write, LockFileShare.None, 1, 1);
            // A close holds the path while the lock thread takes the entry and waits for the path.
            operate.Enter(path, 2);
            // Four seconds let the lock thread reach the held path. Unlock must then cancel the
            // waiting entry and report success, and after the path is freed no LOCK may reach the
            // server.
            Thread.Sleep(4000);
            Assert.True(locks.Unlock(null, path, 2));
            operate.Exit(path, true, 2, 0);
            Thread.Sleep(1000);
            locks.Dispose();
            Assert.Equal(0, server.Requests("LOCK /docs/a.txt"));
        }

        [Fact]
        public void ShowsTheQuotaOrTheLocalDisk()
        {
            string output = Helpers.Run(Helpers.Setting(server, ""), "df Z:", "exit");
            // Free space is the quota less what the server holds: 100000000 - 11 for a.txt.
            Assert.Contains("free " + (100000000 - 11) + " total 100000000\n", output);

            using (Server noQuota = new Server())
            {
                // With no quota the drive reports the local disk named by SystemDrive, set here to
                // / so the total can be checked against DriveInfo.
                Environment.SetEnvironmentVariable("SystemDrive", "/");
                output = Helpers.Run(Helpers.Setting(noQuota, ""), "df Z:", "exit");
                Assert.Contains("total " + new DriveInfo("/").TotalSize + "\n", output);
            }
        }

        [Fact]
        public void StoresTheCipherTextWithAnEncryptKey()
        {
            byte[] data = Encoding.UTF8.GetBytes("secret contents of the file");
            string key = "EncryptKey = " + StringEncryption.EncryptString("k3y", "Telbevio Client EncryptKey");
            string output = Helpers.Run(Helpers.Setting(server, "", key), "put " + Local("s.txt", data) + " Z:\\docs\\s.txt", "cat Z:\\docs\\s.txt", "exit");
            Assert.Contains("\nsecret contents of the file\n", output);

            byte[] stored = File.ReadAllBytes(server.File("docs/s.txt"));
            // The 27 bytes of text are stored as 32 bytes. Decrypting them with the key must give
            // the text back.
            Assert.Equal(32, stored.Length);
            MemoryStream plain = new MemoryStream();
            new AESDecryptStream(new MemoryStream(stored), stored.Length, "k3y").CopyTo(plain);
            Assert.Equal(data, plain.ToArray());

            byte[] big = new byte[9 * 1024 * 1024 + 100];
            new Random(7).NextBytes(big);
            // A large file encrypted with the same stream class is placed directly on the server.
            // The drive must decrypt it into the exact original bytes.
            using (FileStream cipher = File.Create(server.File("docs/big.bin")))
            {
                new AESEncryptStream(new MemoryStream(big), big.Length, "k3y").CopyTo(cipher);
            }
            string copy = Path.Combine(local, "big.out");
            output = Helpers.Run(Helpers.Setting(server, "", key), "cat Z:\\docs\\s.txt", "get Z:\\docs\\big.bin " + copy, "exit");
            Assert.Contains("\nsecret contents of the file\n", output);
            Assert.Equal(big, File.ReadAllBytes(copy));
        }
    }
}
