using System;
using System.Security.Cryptography;
using System.Text;

namespace ElriBex.Common.Encryption
{
    /// <summary>
    /// 設定ファイルのパスワードなどを暗号化し、Base64文字列にするクラス
    /// </summary>
    public class StringEncryption
    {
        private StringEncryption()
        {
        }

        /// <summary>
        /// 鍵文字列からAES(CBC、PKCS7)を作成します。鍵はSHA256、IVはMD5で導出します。
        /// </summary>
        internal static Aes CreateAes(string key, CipherMode mode)
        {
            Aes aes = Aes.Create();
            byte[] keyBytes = Encoding.UTF8.GetBytes(key);
            using (SHA256 sha = SHA256.Create())
            {
                aes.Key = sha.ComputeHash(keyBytes);
            }
            using (MD5 md5 = MD5.Create())
            {
                aes.IV = md5.ComputeHash(keyBytes);
            }
            aes.Mode = mode;
            aes.Padding = mode == CipherMode.ECB ? PaddingMode.None : PaddingMode.PKCS7;
            return aes;
        }

        public static string EncryptString(string text, string password)
        {
            using (Aes aes = CreateAes(password, CipherMode.CBC))
            using (ICryptoTransform encryptor = aes.CreateEncryptor())
            {
                byte[] plain = Encoding.UTF8.GetBytes(text);
                return Convert.ToBase64String(encryptor.TransformFinalBlock(plain, 0, plain.Length));
            }
        }

        public static string DecryptString(string text, string password)
        {
            using (Aes aes = CreateAes(password, CipherMode.CBC))
            using (ICryptoTransform decryptor = aes.CreateDecryptor())
            {
                byte[] cipher = Convert.FromBase64String(text);
                return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(cipher, 0, cipher.Length));
            }
        }

        /// <summary>
        /// ユーザーごとの鍵(DPAPI)で暗号化し、Base64文字列にします。entropyは用途を分ける文字列です。
        /// </summary>
        public static string ProtectString(string text, string entropy)
        {
            byte[] plain = Encoding.UTF8.GetBytes(text);
            return Convert.ToBase64String(ProtectedData.Protect(plain, Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser));
        }

        /// <summary>
        /// ProtectStringの逆。DPAPIで復号できないときは、以前の形式(entropyを鍵にしたAES)として復号します。
        /// </summary>
        public static string UnprotectString(string text, string entropy)
        {
            byte[] cipher = Convert.FromBase64String(text);
            try
            {
                return Encoding.UTF8.GetString(ProtectedData.Unprotect(cipher, Encoding.UTF8.GetBytes(entropy), DataProtectionScope.CurrentUser));
            }
            catch (CryptographicException)
            {
                return DecryptString(text, entropy);
            }
        }
    }
}
