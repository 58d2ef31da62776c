/*
 * Exercises the WebDAV client classes against a local test server process whose behaviour is set
 * by command-line switches, such as quota, read-only folders, user accounts and expired passwords.
 * Each test starts its own Server in a using block and builds a WebDAVConnection through
 * Helpers.Connect. It then checks listings, properties, ranged downloads, uploads in parts, folder
 * operations, locks and sign-in failures. Results are verified both through the client and
 * directly on the server's backing files.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.Connection.Container;
using ElriBex.Telbevio.Connection.Exceptions;
using ElriBex.Telbevio.TelbevioDisk.Cache;
using ElriBex.Telbevio.TelbevioDisk.Connection;
using log4net;
using Xunit;

namespace TelbevioDisk.Tests
{
    /// <summary>
    /// The server stand-in, called through the project's WebDAVConnection.
    /// </summary>
    public class ServerTests
    {
        [Fact]
        public void ListsFolderAndKeepsProperties()
        {
            // Switches: a 1000-byte quota, a primary user and public host reported to the client,
            // a read-only folder named ro, and one account with its password.
            using (Server server = new Server("--quota", "1000", "--primary", "alice", "--public-host", "http://pub.example", "--readonly", "ro", "--user", "alice:pw"))
            {
                Directory.CreateDirectory(server.File("alice"));
                Directory.CreateDirectory(server.File("ro"));
                File.WriteAllText(server.File("alice/a b.txt"), "12345");
                WebDAVConnection con = Helpers.Connect(server, "alice", "pw");

                Assert.True(con.IsDAVServer(server.Url));
                Assert.Equal("alice", con.Primary);
                Assert.Equal("http://pub.example", con.PublicHost);

                bool readOnly;
                // GetFileList takes the folder URL and the server root. Keys are full item URLs
                // and values are property tables. Assert.Single below shows the listed folder
                // itself is not a key, and readOnly reports whether that folder is writable.
                Hashtable list = con.GetFileList(server.Url + "alice/", server.Url, out readOnly);
                Assert.False(readOnly);
                // The space in the name stays unescaped in the key, so lookups use the plain URL.
                Hashtable props = (Hashtable)list[server.Url + "alice/a b.txt"];
                Assert.Single(list);
                Assert.Equal("5", props["getcontentlength"]);
                // The md5 property holds the lowercase hex digest the server reports for the
                // five-byte content.
                Assert.Equal("827ccb0eea8a706c4c34a16891f84e7b", props["md5"]);
                con.GetFileList(server.Url + "ro", server.Url, out readOnly);
                Assert.True(readOnly);

                // foldertype in the Telbevio namespace tells apart the root, the folder named
                // after the user, and the other folder, which here is the read-only one.
                Assert.Equal("root", con.GetItemProperty(server.Url, "foldertype", WebDAVConnection.TELBEVIO_NAMESPACE));
                Assert.Equal("user", con.GetItemProperty(server.Url + "alice", "foldertype", WebDAVConnection.TELBEVIO_NAMESPACE));
                Assert.Equal("group", con.GetItemProperty(server.Url + "ro", "foldertype", WebDAVConnection.TELBEVIO_NAMESPACE));
                // Only the first two characters are compared: the quota string starts with the
                // used bytes (5) and a slash, and the part after the slash is not checked.
                Assert.Equal("5/", con.GetQuotaString(server.Url + "alice").Substring(0, 2));

                // A custom property keeps XML-special characters intact. Lookup is by both name
                // and namespace, so the same name under another namespace yields null.
                con.PutProperty(server.Url + "alice/a b.txt", "color", "<blue>", "urn:test");
                Assert.Equal("<blue>", con.GetItemProperty(server.Url + "alice/a b.txt", "color", "urn:test"));
                Assert.Null(con.GetItemProperty(server.Url + "alice/a b.txt", "color", "urn:other"));
            }
        }

        [Fact]
        public void ReadsARangeAndWritesAFileInParts()
        {
            using (Server server = new Server())
            {
                File.WriteAllText(server.File("a.txt"), "0123456789");
                WebDAVConnection con = Helpers.Connect(server, null, null);
                // Download with 3 and 5 requests bytes 3 through 5 inclusive of "0123456789", so
                // the server answers 206 with the three characters "345".
                HttpWebResponse response = new Download(con, server.Url + "a.txt", 3, 5, LogManager.GetLogger("tests")).Execute();
                Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
                Assert.Equal("345", new StreamReader(response.GetResponseStream()).ReadToEnd());
                response.Close();

                // A fixed seed keeps the 150000 bytes repeatable. That is more than two 65536-byte
                // blocks, so a 65536-byte split gives three parts: 65536, 65536 and 18928.
                byte[] data = new byte[150000];
                new System.Random(7).NextBytes(data);
                string local = Path.Combine(Helpers.TempDir(), "b.bin");
                File.WriteAllBytes(local, data);
                ILog log = LogManager.GetLogger("tests");
                // The cache controller serves only this upload and is disposed right after Run,
                // before the server file is checked.
                CacheControler cache = new CacheControler("parts", con, Helpers.Setting(server, ""), null);
                // The second DateTime argument is what the server file's last-write time is set
                // to, as the year check below shows.
                Upload upload = new Upload(local, server.Url + "b.bin", 0, -1, con.CertificatePolicy, con.LogManager, con.Credential, con.Proxy, true, false, 65536, null, cache, con, null, DateTime.Now, new DateTime(2020, 1, 2), log);
                upload.Run();
                cache.Dispose();
                // A successful upload leaves Errors null, and the MD5 computed while uploading
                // must equal the md5 property the server stores.
                Assert.Null(upload.Errors);
                Assert.Equal(data, File.ReadAllBytes(server.File("b.bin")));
                Assert.Equal(con.GetItemProperty(server.Url + "b.bin", "md5", WebDAVConnection.TELBEVIO_NAMESPACE), upload.CalculatedMD5);
                Assert.Equal(2020, File.GetLastWriteTimeUtc(server.File("b.bin")).Year);
            }
        }

        [Fact]
        public void FolderCallsAnswerWithTheirErrorStatuses()
        {
            using (Server server = new Server())
            {
                WebDAVConnection con = Helpers.Connect(server, null, null);
                con.FileMakeDirectory(server.Url + "d");
                // A second MKCOL on an existing folder gives 405, and one whose parent is missing
                // gives 409 Conflict.
                Assert.Equal((HttpStatusCode)405, Assert.Throws<WebDAVMethodException>(() => con.FileMakeDirectory(server.Url + "d")).StatusCode);
                Assert.Equal(HttpStatusCode.Conflict, Assert.Throws<WebDAVMethodException>(() => con.FileMakeDirectory(server.Url + "x/y")).StatusCode);

                File.WriteAllText(server.File("d/a.txt"), "a");
                File.WriteAllText(server.File("b.txt"), "b");
                // The last FileMove argument is overwrite. With false, an existing target yields
                // 412 Precondition Failed; with true, the target is replaced and the source
                // removed.
                Assert.Equal(HttpStatusCode.PreconditionFailed, Assert.Throws<WebDAVMethodException>(() => con.FileMove(server.Url + "b.txt", server.Url + "d/a.txt", false)).StatusCode);
                con.FileMove(server.Url + "b.txt", server.Url + "d/a.txt", true);
                Assert.Equal("b", File.ReadAllText(server.File("d/a.txt")));
                Assert.True(con.FileExsists(server.Url + "d/a.txt"));
                Assert.False(con.FileExsists(server.Url + "b.txt"));

                // Removing a folder deletes it with its contents. A second DELETE surfaces as
                // DeleteMethodException, carrying 404 and the method name.
                con.FileRemove(server.Url + "d");
                Assert.False(Directory.Exists(server.File("d")));
                DeleteMethodException e = Assert.Throws<DeleteMethodException>(() => con.FileRemove(server.Url + "d"));
                Assert.Equal(HttpStatusCode.NotFound, e.StatusCode);
                Assert.Equal("DELETE", e.Method);
            }
        }

        [Fact]
        public void LocksConflictRefreshAndUnlock()
        {
            using (Server server = new Server())
            {
                File.WriteAllText(server.File("a.txt"), "a");
                WebDAVConnection con = Helpers.Connect(server, null, null);
                LockDiscovery first;
                // The first lock asks for write access with read sharing and passes no earlier
                // lock. The server reports it exclusive, and the returned discovery is an
                // ExtendLockDiscovery carrying the share mode.
                con.FileLock(server.Url + "a.txt", 60, false, LockFileAccess.Write, LockFileShare.Read, null, out first);
                Assert.Equal("exclusive", first.LockScope);
                Assert.Equal(LockFileShare.Read, ((ExtendLockDiscovery)first).LockFileShare);

                LockDiscovery second;
                // A second lock with different sharing, and a DELETE on the locked file, are both
                // refused with 423 Locked.
                WebDAVMethodException conflict = Assert.Throws<WebDAVMethodException>(() => con.FileLock(server.Url + "a.txt", 60, true, LockFileAccess.Read, LockFileShare.ReadWrite, null, out second));
                Assert.Equal((HttpStatusCode)423, conflict.StatusCode);
                Assert.Equal((HttpStatusCode)423, Assert.Throws<DeleteMethodException>(() => con.FileRemove(server.Url + "a.txt")).StatusCode);

                LockDiscovery refreshed;
                // Passing the earlier discovery refreshes the lock instead of creating one, so the
                // token stays the same.
                con.FileLock(server.Url + "a.txt", 60, false, LockFileAccess.Write, LockFileShare.Read, first, out refreshed);
                Assert.Equal(first.LockToken, refreshed.LockToken);
                con.FileUnlock(server.Url + "a.txt", refreshed);
                // After unlock, refreshing with the old discovery or unlocking with an empty one
                // throws LockDiscoveryNullException. The final delete then succeeds without 423.
                Assert.Throws<LockDiscoveryNullException>(() => con.FileLock(server.Url + "a.txt", 60, false, LockFileAccess.Write, LockFileShare.Read, first, out refreshed));
                Assert.Throws<LockDiscoveryNullException>(() => con.FileUnlock(server.Url + "a.txt", new LockDiscovery()));
                con.FileRemove(server.Url + "a.txt");
            }
        }

        [Fact]
        public void RefusesAWrongPasswordAndAnExpiredOne()
        {
            using (Server server = new Server("--user", "alice:pw", "--user", "bob:pw", "--expired", "bob"))
            {
                Assert.True(Helpers.Connect(server, "alice", "pw").IsDAVServer(server.Url));
                // A wrong password and missing credentials both give UnauthorizedException with a
                // null Reason; only the expired account carries a Reason text.
                Assert.Null(Assert.Throws<UnauthorizedException>(() => Helpers.Connect(server, "alice", "wrong").IsDAVServer(server.Url)).Reason);
                Assert.Null(Assert.Throws<UnauthorizedException>(() => Helpers.Connect(server, null, null).IsDAVServer(server.Url)).Reason);
                Assert.Equal("Password Expired", Assert.Throws<UnauthorizedException>(() => Helpers.Connect(server, "bob", "pw").IsDAVServer(server.Url)).Reason);
            }
        }
    }
}
