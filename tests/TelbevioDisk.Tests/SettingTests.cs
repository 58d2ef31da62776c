/*
 * Checks the settings file format, localized message lookup, and the AES streams used for
 * encrypted uploads. The first test saves a DAVSetting to a temp file, checks the raw text for
 * plaintext secrets, then reloads it and compares every value. The cipher tests compare the
 * encrypted length with the plaintext length, decrypt back, and compare a stream started part-way
 * through the input with the whole-stream output.
 */
using System.Globalization;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using ElriBex.Common.Encryption;
using ElriBex.Common.Resource;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.TelbevioDisk.Common;
using Xunit;

namespace TelbevioDisk.Tests
{
    public class SettingTests
    {
        [Fact]
        public void SaveThenLoadKeepsValuesAndDecryptsPasswords()
        {
            string file = Path.GetTempFileName();
            DAVSetting setting = new DAVSetting();
            setting.FullPath = "http://127.0.0.1:1/dav";
            setting.ServerRoot = "http://127.0.0.1:1/";
            setting.DisplayName = "表示名";
            setting.IsAuthentication = true;
            setting.AuthInfo.UsrAcc = "user1";
            setting.AuthInfo.Password = "pa=ss word";
            setting.UseProxyAuth = true;
            setting.ProxyAuth.UsrAcc = "proxyuser";
            setting.ProxyAuth.Password = "proxy pass";
            setting.ProxyAddress = "http://127.0.0.1:3128/";
            setting.EncryptKey = "secret key";
            setting.UploadDivideSize = 131072;
            setting.HttpVersion = HTTPVersion.VER10;
            setting.Driveletter = "Y";
            setting.Policy.UntrustRoot = true;
            // Save writes lines of the form "Name = value", which the Password line parsing below
            // relies on.
            setting.Save(file);

            string text = File.ReadAllText(file);
            Assert.DoesNotContain("pa=ss word", text);
            Assert.DoesNotContain("secret key", text);
            // The stored password is the text after "Password = " (11 characters). Trim drops the
            // carriage return a CRLF line leaves behind.
            string stored = text.Split('\n').First(l => l.StartsWith("Password = ")).Substring(11).Trim();
            string withCodeKey = null;
            // Decrypting with a fixed key string must not give the password back. A
            // CryptographicException also counts as a pass, because withCodeKey then stays null.
            try
            {
                withCodeKey = StringEncryption.DecryptString(stored, "Telbevio Client");
            }
            catch (CryptographicException)
            {
            }
            Assert.NotEqual("pa=ss word", withCodeKey);

            DAVSetting loaded = new DAVSetting(file);
            // Loading adds a trailing slash to FullPath, so the value saved without one comes back
            // ending in "/dav/".
            Assert.Equal("http://127.0.0.1:1/dav/", loaded.FullPath);
            Assert.Equal("http://127.0.0.1:1/", loaded.ServerRoot);
            Assert.Equal("表示名", loaded.DisplayName);
            Assert.True(loaded.IsAuthentication);
            Assert.Equal("user1", loaded.AuthInfo.UsrAcc);
            Assert.Equal("pa=ss word", loaded.AuthInfo.Password);
            Assert.Equal("proxyuser", loaded.ProxyAuth.UsrAcc);
            Assert.Equal("proxy pass", loaded.ProxyAuth.Password);
            Assert.Equal("secret key", loaded.EncryptKey);
            Assert.Equal(131072, loaded.UploadDivideSize);
            Assert.Equal(HTTPVersion.VER10, loaded.HttpVersion);
            Assert.Equal("Y", loaded.Driveletter);
            Assert.True(loaded.Policy.UntrustRoot);
            // Expired was never set before saving, so it loads as false.
            Assert.False(loaded.Policy.Expired);
            File.Delete(file);
        }

        [Fact]
        public void MessagesFollowTheThreadUILanguage()
        {
            // The resources must be loaded before GetMessage can find message 7.
            ElriBex.Telbevio.TelbevioDisk.Constants.LoadResource();
            CultureInfo saved = Thread.CurrentThread.CurrentUICulture;
            try
            {
                // A Japanese UI culture gives the Japanese text, and French, which has no text of
                // its own here, gets the English one. The finally block restores the thread's
                // culture for later tests.
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("ja");
                Assert.Equal("ファイル名「{0}」が長すぎます。", ResourceMessage.GetMessage(typeof(ElriBex.Telbevio.TelbevioDisk.TelbevioDisk), 7));
                Thread.CurrentThread.CurrentUICulture = new CultureInfo("fr");
                Assert.Equal("The file name \"{0}\" is too long.", ResourceMessage.GetMessage(typeof(ElriBex.Telbevio.TelbevioDisk.TelbevioDisk), 7));
            }
            finally
            {
                Thread.CurrentThread.CurrentUICulture = saved;
            }
        }

        /// <summary>
        /// Ciphertext is padded to the next 16-byte boundary, with a whole extra block when the
        /// length is already aligned: 32 gives 48, and 200000 (12500 × 16) gives 200016.
        /// </summary>
        [Theory]
        [InlineData(32, 48)]
        [InlineData(200000, 200016)]
        public void UploadCipherIsPaddedToTheNext16AndDecryptsBack(int length, int cipherLength)
        {
            byte[] plain = new byte[length];
            new System.Random(length).NextBytes(plain);
            MemoryStream cipher = new MemoryStream();
            // The 1000-byte copy buffer is far smaller than 200000, so the stream must keep its
            // state across many reads.
            new AESEncryptStream(new MemoryStream(plain), length, "key").CopyTo(cipher, 1000);
            Assert.Equal(cipherLength, cipher.Length);

            MemoryStream back = new MemoryStream();
            // Decryption is given the cipher length and must strip the padding to return exactly
            // the original bytes.
            new AESDecryptStream(new MemoryStream(cipher.ToArray()), cipher.Length, "key").CopyTo(back);
            Assert.Equal(plain, back.ToArray());
        }

        [Fact]
        public void UploadCipherBlocksStandAloneSoAPartCanStartAtA16ByteBoundary()
        {
            byte[] plain = new byte[100];
            new System.Random(1).NextBytes(plain);
            MemoryStream whole = new MemoryStream();
            new AESEncryptStream(new MemoryStream(plain), plain.Length, "key").CopyTo(whole);

            MemoryStream source = new MemoryStream(plain);
            // The source is positioned at byte 48 and StreamPosition is advanced by 48 to match.
            // The part then encrypts from the fourth 16-byte block onward, and its output equals
            // the whole cipher from byte 48 only if each block is encrypted without depending on
            // earlier blocks.
            source.Seek(48, SeekOrigin.Begin);
            AESEncryptStream part = new AESEncryptStream(source, plain.Length, "key");
            part.StreamPosition += 48;
            MemoryStream tail = new MemoryStream();
            part.CopyTo(tail);
            Assert.Equal(whole.ToArray().Skip(48), tail.ToArray());
        }
    }
}
