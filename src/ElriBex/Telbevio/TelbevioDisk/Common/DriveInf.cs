/*
 * Writes a text record of a mounted drive as "key = value" lines, one file per drive letter in the
 * application data folder, and deletes it when asked. The write-only properties only hold values
 * for Save.
 */
namespace ElriBex.Telbevio.TelbevioDisk.Common {

    using System;
    using System.IO;
    using ElriBex.Common.Encryption;
    using ElriBex.Telbevio.Connection;

    /// <summary>
    /// マウント中のドライブの記録(設定ファイル、ユーザ、プライマリ、パスワード)。設定ファイルと同じフォルダに置き、アンマウントで削除します。
    /// </summary>
    public class DriveInf {

        private string driveLetter;
        private string settingFile;
        private AuthInfomation authInfo = new AuthInfomation();
        private string primary;
        private string uid;

        public DriveInf(string driveLetter, string settingFile) {
            this.driveLetter = driveLetter;
            this.settingFile = settingFile;
        }

        public AuthInfomation AuthInfo { set { this.authInfo = value; } }
        public string Primary { set { this.primary = value; } }
        public string UID { set { this.uid = value; } }

        /// <summary>
        /// 記録ファイルのパス
        /// </summary>
        protected string FilePath {
            // Built by plain concatenation, so ApplicationDataDir must end with a separator; drive
            // "Z" gives "drive_Z.inf".
            get { return Constants.ApplicationDataDir + "drive_" + driveLetter + ".inf"; }
        }

        public void Save() {
            Directory.CreateDirectory(Constants.ApplicationDataDir);
            // Passing false overwrites any earlier record for the same letter.
            using (StreamWriter sw = new StreamWriter(FilePath, false)) {
                sw.WriteLine("SettingFile = " + settingFile);
                sw.WriteLine("UID = " + uid);
                sw.WriteLine("Primary = " + primary);
                sw.WriteLine("UsrAcc = " + authInfo.UsrAcc);
                // A null password is written as the encryption of an empty string.
                sw.WriteLine("Password = " + StringEncryption.EncryptString(authInfo.Password == null ? "" : authInfo.Password, "Telbevio Client"));
            }
        }

        public void Delete() {
            // File.Delete does not throw when the file is already gone.
            File.Delete(FilePath);
        }
    }
}
