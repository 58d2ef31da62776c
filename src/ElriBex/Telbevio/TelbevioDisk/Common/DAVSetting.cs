/*
 * Holds one connection profile for a WebDAV server and moves it between memory and a key = value
 * text file. The profile covers the server URLs, credentials, certificate checks, proxy, logging
 * and local client options. Load parses the file line by line into the fields, and Save writes
 * them back. Both use StringEncryption with matching purpose strings for the passwords and the
 * encryption key. GetServerRoot builds a WebDAVConnection from the current fields, queries the
 * FullPath collection and derives the server root from the href in the multistatus reply,
 * prompting and retrying on certificate, login and proxy-login failures. Static helpers list the
 * profile files in the application data folders and pick the next free file name.
 */
namespace ElriBex.Telbevio.TelbevioDisk.Common {

    using System;
    using ElriBex.Telbevio.Connection;
    using ElriBex.Telbevio.Connection.Log;
    using System.Net;
    using System.Windows.Forms;
    using ElriBex.Telbevio.Util.AutoProxy;
    using System.Collections.Generic;
    using System.IO;
    using ElriBex.Telbevio.TelbevioDisk;
    using ElriBex.Common.Encryption;
    using Common = ElriBex.Common;
    using Exceptions = ElriBex.Telbevio.Connection.Exceptions;


    /// <summary>
    /// Each setting has a field default that survives when Load finds no key for it. The helper
    /// objects (policy, log, authInfo, proxyAuth) are created with the instance, and Load changes
    /// their members in place rather than replacing them.
    /// </summary>
    public class DAVSetting : ICloneable {

        /// <summary>
        /// 設定ファイルの拡張子
        /// </summary>
        public const string SETTING_FILE_EXTENSION = ".ini";

        /// <summary>
        /// ごみ箱を有効化する
        /// </summary>
        public const bool ENABLE_TRASH_BOX = false;

        private bool useAutoProxy;
        private string pacAddress;
        private bool isAuthentication;
        private string displayName;
        private string fullPath;
        private string davRoot;
        private string settingFile;
        private string serverRoot;
        private string clientCertificate;
        private bool useProxy;
        private WebProxy proxy;
        private bool useProxyAuth;
        private long uploadDivideSize;
        private string encryptKey;
        private bool startup;
        private bool useTrashBox;
        private HTTPVersion httpVersion;
        private bool showUserID;
        private bool userToLower;
        private int startupwait;
        private bool openWithOffice = true;
        private bool networkdrive = true;
        private string driveletter = "C:\\";
        private int trashBoxExpire = 30;
        /// <summary>
        /// "${temp}" is a placeholder that ReplacedTemporaryPath substitutes with the system temp
        /// folder; Save writes the raw text, so the placeholder survives a save and reload.
        /// </summary>
        private string temporaryPath = "${temp}";
        /// <summary>
        /// -1 is the value kept when the file has no OptionsTimeout line; Save writes the key only
        /// when the value is greater than zero, so 0 or negative values are not persisted and a
        /// later Load leaves -1.
        /// </summary>
        private int optionsTimeout = -1;

        public string TemporaryPath { get { return this.temporaryPath; } set { this.temporaryPath = value; } }
        /// <summary>
        /// 環境変数を展開した一時フォルダのパスを返します。
        /// </summary>
        public string ReplacedTemporaryPath {
            get {
                // Only the exact text "${temp}" is replaced, and anywhere in the string; other
                // environment-style placeholders pass through unchanged.
                string path = this.temporaryPath.Replace("${temp}", System.IO.Path.GetTempPath());
                // The backslash check avoids a doubled separator: TemporaryPath "D:\work" and
                // "D:\work\" both give "D:\work\" followed by the fixed subfolder name, and
                // "${temp}" uses GetTempPath, which already ends in a backslash.
                return path.EndsWith("\\") ? path + "BMST Client AP" : path + @"\BMST Client AP";
            }
        }
        public bool ShowUserID { get { return this.showUserID; } }
        public bool UserToLower { get { return this.userToLower; } }
        public int OptionsTimeout { get { return this.optionsTimeout; } }

        /// <summary>
        /// 使用するWindowsドライブ文字
        /// </summary>
        public string Driveletter { get { return this.driveletter; } set { this.driveletter = value; } }
        /// <summary>
        /// 自動起動する
        /// </summary>
        public bool Startup { get { return this.startup; } set { this.startup = value; } }
        /// <summary>
        /// 自動起動に、起動後何秒待つか
        /// </summary>
        public int StartupWait { get { return this.startupwait; } set { this.startupwait = value; } }

        /// <summary>
        /// 自動プロキシ設定を利用する
        /// </summary>
        public bool UseAutoProxy { get { return this.useAutoProxy; } set { this.useAutoProxy = value; } }
        /// <summary>
        /// JavaScriptによるプロキシ自動設定のURL
        /// </summary>
        public string PacAddress { get { return this.pacAddress; } set { this.pacAddress = value; } }

        /// <summary>
        /// SSL証明書の検証を行った結果とその設定を保持するクラス
        /// </summary>
        private CustomCertificatePolicy policy = new CustomCertificatePolicy();
        /// <summary>
        /// The constructor switches file logging on with a path in the temp folder; the logpath,
        /// logoutput and loglevel keys in Load may then override these values.
        /// </summary>
        private LogManager log = new LogManager();
        /// <summary>
        /// サーバと認証を行って得た情報を保持するクラス
        /// </summary>
        private AuthInfomation authInfo = new AuthInfomation();
        /// <summary>
        /// Proxy credentials, kept apart from authInfo; Load fills them from ProxyUsrAcc and
        /// ProxyPassword, and GetServerRoot attaches them to the proxy only when UsrAcc is
        /// non-empty.
        /// </summary>
        private AuthInfomation proxyAuth = new AuthInfomation();

        public CustomCertificatePolicy Policy { get { return policy; } set { this.policy = value; } }
        public LogManager LogManager { get { return log; } set { log = value; } }
        public string DisplayName { get { return displayName; } set { displayName = value; } }
        /// <summary>
        /// サーバURLとレルム名からなる利用文字列
        /// </summary>
        public string FullPath {
            // The value read back always ends in "/" when it is non-empty, because the setter
            // appends one.
            get { return fullPath; }
            set {
                fullPath = value;
                // Telbevioはパス名の末尾に / がないとみなしてTOPのurlをMovedTemporarilyで返す。
                if (!string.IsNullOrEmpty(fullPath) && !fullPath.EndsWith("/")) {
                    fullPath += "/";
                }
            }
        }
        public AuthInfomation AuthInfo { get { return authInfo; } set { this.authInfo = value; } }
        /// <summary>
        /// ユーザIDが埋め込まれたDAVRootのパスを返します。（無ければnull）
        /// </summary>
        public string DAVRoot { get { return davRoot; } set { this.davRoot = value; } }
        /// <summary>
        /// サーバドメイン名からなる利用文字列
        /// </summary>
        public string ServerRoot { get { return serverRoot; } set { this.serverRoot = value; } }
        /// <summary>
        /// ユーザがBasic認証を行ったかを示すフラグ
        /// </summary>
        public bool IsAuthentication { get { return isAuthentication; } set { this.isAuthentication = value; } }
        public string SettingFile { get { return this.settingFile; } set { this.settingFile = value; } }
        /// <summary>
        /// Assigning a non-empty path immediately reads the certificate file into
        /// policy.ClientCertificate. Null or "" only stores the path and leaves any certificate
        /// already held by the policy.
        /// </summary>
        public string CERFile {
            get {return clientCertificate; }
            set {
                this.clientCertificate = value;
                try {
                    if ((clientCertificate != null) && (clientCertificate != "")) {
                        policy.ClientCertificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromCertFile(clientCertificate);
                    }
                } catch (Exception e) {
                    // A load failure shows an error box and resets the stored path to "", so
                    // CERFile then reads back empty while the policy keeps whatever certificate it
                    // held before.
                    MessageBox.Show(string.Format(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 1), e.Message), Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 4), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    this.clientCertificate = "";
                }
            }
        }

        /// <summary>
        /// プロキシを使用するかどうか
        /// </summary>
        public bool UseProxy { get { return useProxy; } set { this.useProxy = value; } }
        /// <summary>
        /// プロキシ
        /// </summary>
        public WebProxy Proxy { get { return proxy; } }
        /// <summary>
        /// プロキシアドレス
        /// </summary>
        public string ProxyAddress {
            // With no proxy configured the getter returns "" rather than null, which is also what
            // Save writes and GetProxyAddress returns in manual mode.
            get { return proxy == null ? "" : proxy.Address.ToString(); }
            set {
                // Null or "" clears the proxy. Any other text is handed to the WebProxy
                // constructor, so a string that is not a valid URI throws from this setter.
                if ((value == null) || (value == "")) {
                    this.proxy = null;
                } else {
                    this.proxy = new WebProxy(value);
                }
            }
        }
        /// <summary>
        /// プロキシ認証を行う
        /// </summary>
        public bool UseProxyAuth { get { return this.useProxyAuth; } set { this.useProxyAuth = value; } }
        /// <summary>
        /// プロキシ認証
        /// </summary>
        public AuthInfomation ProxyAuth { get { return proxyAuth; } set { this.proxyAuth = value; } }

        public long UploadDivideSize { get { return uploadDivideSize; } set { this.uploadDivideSize = value; } }
        public bool OpenWithOffice { get { return this.openWithOffice; } set { this.openWithOffice = value; } }
        public string EncryptKey { get { return encryptKey; } set { this.encryptKey = value; } }
        public bool NetworkDrive { get { return this.networkdrive; } set { this.networkdrive = value; } }
        public bool UseTrashBox { get { return useTrashBox; } set { useTrashBox = value; } }
        public int TrashBoxExpire { get { return trashBoxExpire; } set { trashBoxExpire = value; } }

        public HTTPVersion HttpVersion { get { return httpVersion; } set { httpVersion = value; } }
        /// <summary>
        /// Turns the stored choice into the protocol version for connections: VER10 gives 1.0,
        /// VER11 gives 1.1, and any other value is treated as automatic.
        /// </summary>
        public Version UseHttpVersion {
            get {
                if (httpVersion == HTTPVersion.VER10) {
                    return new Version(1, 0);
                } else if (httpVersion == HTTPVersion.VER11) {
                    return new Version(1, 1);
                }
                // Automatic mode picks 1.0 when UseProxy is set and 1.1 otherwise, so toggling
                // UseProxy changes the version of an Auto profile.
                return (useProxy) ? new Version(1, 0) : new Version(1, 1);
            }
        }
        /// <summary>
        /// Webサーバへの接続に必要な情報を表したDavSettingの新しいインスタンスを初期化します。
        /// </summary>
        public DAVSetting() {
            // Defaults for logging; Load, when called from the other constructor, runs after this
            // and may overwrite both.
            log.FileOption = true;
            log.LogPath = Path.GetTempPath() + "BMST Client AP\\log.txt";
        }

        /// <summary>
        /// Webサーバへの接続に必要な情報を設定ファイルから表したDavSettingの新しいインスタンスを初期化します。
        /// </summary>
        /// <param name="settingFile">保存されている設定ファイル名</param>
        public DAVSetting(string settingFile)
            : this() {
            // The boolean result of Load is discarded here. A missing file still throws
            // FileNotFoundException out of the constructor, while any later parse error only shows
            // a message box and leaves the keys after it unread.
            this.Load(settingFile);
        }

        /// <summary>
        /// 設定ファイルを読み込む
        /// </summary>
        /// <param name="settingFile">配置する場所</param>
        /// <returns>成功したらTrue、失敗したらFalse</returns>
        public bool Load(string settingFile) {
            // Load returns true only when every line was read and any certificate was loaded.
            // Existence is checked before the try block, so a missing file throws instead of
            // returning false.
            StreamReader reader = null;

            // 読み取るファイルが存在するかチェックします。
            if (!File.Exists(settingFile)) {
                throw new FileNotFoundException(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 2), settingFile);
            }
            // The path is recorded before parsing, so a later Save() targets this file even if
            // parsing stops partway.
            this.settingFile = settingFile;

            try {
                reader = new StreamReader(settingFile);

                // Peek returns -1 at end of stream, so the loop reads every line, including empty
                // ones, which have no '=' and fall through the filter below.
                while (reader.Peek() > -1) {
                    string line = reader.ReadLine();
                    string[] data = null;
                    int index = line.IndexOf("=");
                    if (index < 0) {
                        data = new string[1] { line };
                    } else {
                        data = new string[2];
                        data[0] = line.Substring(0, index);
                        data[1] = line.Substring(index + 1);
                    }
                    // Lines without '=' and lines whose raw text starts with '#' are skipped. A
                    // comment indented with spaces still yields a key beginning with '#', which
                    // matches no branch and is ignored.
                    if (!data[0].StartsWith("#") && (data.Length >= 2)) {
                        // Keys are trimmed and lowercased, so "FullPath", "fullpath" and "
                        // FULLPATH " are equivalent. A repeated key overwrites the earlier value,
                        // and unknown keys are ignored.
                        data[0] = data[0].Trim().ToLower();
                        data[1] = data[1].Trim();

                        if (data[0] == "displayname") {
                            this.DisplayName = data[1];
                        } else if (data[0] == "fullpath") {
                            this.FullPath = data[1];
                        } else if (data[0] == "serverroot") {
                            this.ServerRoot = data[1];
                            // The server root also becomes the request URI of the login
                            // credentials.
                            this.authInfo.RequestUri = data[1];
                        } else if (data[0] == "httpversion") {
                            // "1" selects VER10 and "2" selects VER11; any other text, including
                            // an empty value, selects Auto.
                            if (data[1].ToLower() == "1") {
                                httpVersion = HTTPVersion.VER10;
                            } else if (data[1].ToLower() == "2") {
                                httpVersion = HTTPVersion.VER11;
                            } else {
                                httpVersion = HTTPVersion.Auto;
                            }
                        } else if (data[0] == "logpath") {
                            // ログ出力設定
                            this.log.LogPath = data[1];
                        } else if (data[0] == "logoutput") {
                            this.log.FileOption = data[1].ToLower() == "true";
                        } else if (data[0] == "loglevel") {
                            try {
                                // A non-numeric level is ignored and the current level is kept.
                                this.log.Level = Convert.ToInt32(data[1]);
                            } catch { }
                        } else if (data[0] == "usracc") {
                            // 認証情報
                            this.AuthInfo.UsrAcc = data[1];
                        } else if (data[0] == "password") {
                            // 認証情報
                            try {
                                // Decryption uses the same purpose string that Save passes to
                                // ProtectString; if it throws, the error is swallowed and Password
                                // keeps its previous value.
                                this.AuthInfo.Password = StringEncryption.UnprotectString(data[1], "Telbevio Client");
                            } catch (Exception) { }
                        } else if (data[0] == "authtype") {
                            // int.Parse has no local catch, so a non-numeric AuthType reaches the
                            // general catch below: Load shows a message, returns false, and the
                            // lines after it are never read.
                            this.AuthInfo.AuthType = (AuthType)(int.Parse(data[1]));
                        } else if (data[0] == "isauthentication") {
                            this.IsAuthentication = data[1].ToLower() == "true";
                        } else if (data[0] == "cerfile") {
                            // Only the path is stored here; the certificate is loaded once after
                            // all lines, at the end of the try block.
                            this.clientCertificate = data[1];
                        } else if (data[0] == "expired") {
                            this.policy.Expired = data[1].ToLower() == "true";
                        } else if (data[0] == "untrustroot") {
                            this.policy.UntrustRoot = data[1].ToLower() == "true";
                        } else if (data[0] == "wrongusage") {
                            this.policy.WrongUsage = data[1].ToLower() == "true";
                        } else if (data[0] == "proxy") {
                            // プロキシ
                            this.UseProxy = data[1].ToLower() == "true";
                        } else if (data[0] == "autoproxy") {
                            this.UseAutoProxy = data[1].ToLower() == "true";
                        } else if (data[0] == "pacaddress") {
                            this.PacAddress = data[1];
                        } else if (data[0] == "proxyauth") {
                            this.UseProxyAuth = data[1].ToLower() == "true";
                        } else if (data[0] == "proxyaddress") {
                            // This goes through the ProxyAddress setter, so a malformed address
                            // throws, ends parsing and is reported by the general catch.
                            this.ProxyAddress = data[1];
                        } else if (data[0] == "proxyusracc") {
                            this.ProxyAuth.UsrAcc = data[1];
                        } else if (data[0] == "proxypassword") {
                            try {
                                this.ProxyAuth.Password = StringEncryption.UnprotectString(data[1], "Telbevio Client Proxy");
                            } catch (Exception) { }
                        } else if (data[0] == "encryptkey") {
                            try {
                                this.EncryptKey = StringEncryption.UnprotectString(data[1], "Telbevio Client EncryptKey");
                            } catch (Exception) { }
                        } else if (data[0] == "uploaddividesize") {
                            try {
                                this.uploadDivideSize = Convert.ToInt64(data[1]);
                            } catch (Exception) { }
                        } else if (data[0] == "openwithoffice") {
                            this.openWithOffice = data[1].ToLower() == "true";
                        } else if (data[0] == "startup") {
                            // 起動時の挙動
                            this.startup = data[1].ToLower() == "true";
                        } else if (data[0] == "startupwait") {
                            // As with AuthType, a non-numeric value here ends parsing through the
                            // general catch; the same holds for trashboxexpire below.
                            this.startupwait = System.Convert.ToInt32(data[1]);
                        } else if (data[0] == "driveletter") {
                            this.driveletter = data[1];
                        } else if (data[0] == "networkdrive") {
                            this.networkdrive = data[1].ToLower() == "true";

                        } else if (data[0] == "usetrashbox") {
                            // ローカルへファイルをダウンロードするとき、古いバージョンは削除するか
                            this.useTrashBox = data[1].ToLower() == "true";
                        } else if (data[0] == "trashboxexpire") {
                            this.trashBoxExpire = Convert.ToInt32(data[1]);
                        } else if (data[0] == "temporarypath") {
                            this.temporaryPath = data[1];
                        } else if (data[0] == "showuserid") {
                            this.showUserID = data[1].ToLower() == "true";
                        } else if (data[0] == "usertolower") {
                            this.userToLower = data[1].ToLower() == "true";
                        } else if (data[0] == "optionstimeout") {
                            try {
                                this.optionsTimeout = Convert.ToInt32(data[1]);
                            } catch (Exception) { }
                        }
                    }
                }

                // The certificate is read only after the whole file is parsed; if the file is
                // unreadable, the exception reaches the catch blocks below and Load returns false
                // after the other settings were already applied.
                if ((clientCertificate != null) && (clientCertificate != "")) {
                    policy.ClientCertificate = System.Security.Cryptography.X509Certificates.X509Certificate.CreateFromCertFile(clientCertificate);
                }
                return true;
            } catch (ElriBex.Telbevio.Connection.Exceptions.WebDAVException we) {
                MessageBox.Show(string.Format(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 3), we.Message), Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 4), MessageBoxButtons.OK);
                return false;
            } catch (IOException ex1) {
                MessageBox.Show(string.Format(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 5), ex1.Message), Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 6), MessageBoxButtons.OK);
                return false;
            } catch (Exception ex2) {
                MessageBox.Show(string.Format(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 7), ex2.Message), Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 8), MessageBoxButtons.OK);
                return false;
            } finally {
                // Readerを閉じます。
                if (reader != null) {
                    // Runs on success and on every failure path, releasing the file handle even
                    // when a message box was shown.
                    reader.Close();
                }
            }
        }

        /// <summary>
        /// 設定ファイルを保存する
        /// </summary>
        /// <param name="filePath">保存する場所</param>
        public void Save(string filePath) {
            // Writes the profile as commented sections of "Key = value" lines that Load reads
            // back. Passwords and the encryption key go through ProtectString with the purpose
            // strings Load uses to reverse them. OpenWithOffice, UseTrashBox and TrashBoxExpire
            // get no line here.
            StreamWriter sw = null;
            try {
                // false overwrites an existing file instead of appending to it.
                sw = new StreamWriter(filePath, false);
                sw.WriteLine("#接続先");
                sw.WriteLine("FullPath = " + this.FullPath);
                if ((this.ServerRoot != null) && (this.ServerRoot != "")) {
                    sw.WriteLine("ServerRoot = " + this.ServerRoot);
                }
                // The enum is written as its integer value; Load maps the text "1" and "2" to
                // VER10 and VER11 and any other text to Auto.
                sw.WriteLine("HTTPVersion = " + (int)httpVersion);
                sw.WriteLine("");
                sw.WriteLine("#ビュー上での表示名");
                sw.WriteLine("DisplayName = " + this.DisplayName);
                sw.WriteLine("");
                sw.WriteLine("#ログ出力パス");
                sw.WriteLine("LogPath = " + this.LogManager.LogPath);
                sw.WriteLine("LogOutput = " + this.LogManager.FileOption);
                sw.WriteLine("LogLevel = " + this.LogManager.Level);

                sw.WriteLine("");
                sw.WriteLine("#認証情報");
                sw.WriteLine("IsAuthentication = " + this.IsAuthentication);
                sw.WriteLine("AuthType = " + (int)(this.authInfo.AuthType));
                // Credentials are written only when IsAuthentication is set; otherwise the lines
                // are blank, so Load sets UsrAcc to "" and attempts to decrypt an empty password.
                if (this.IsAuthentication) {
                    sw.WriteLine("UsrAcc = " + this.authInfo.UsrAcc);
                    sw.WriteLine("Password = " + StringEncryption.ProtectString(this.authInfo.Password, "Telbevio Client"));
                } else {
                    sw.WriteLine("UsrAcc = ");
                    sw.WriteLine("Password = ");
                }
                // A non-null path is written even when it is "", which Load stores without loading
                // any certificate.
                if (this.clientCertificate != null) {
                    sw.WriteLine("CERFile = " + this.clientCertificate);
                }

                sw.WriteLine("");
                sw.WriteLine("#SSL認証設定");
                sw.WriteLine("expired = " + this.Policy.Expired);
                sw.WriteLine("untrustroot = " + this.Policy.UntrustRoot);
                sw.WriteLine("wrongusage = " + this.Policy.WrongUsage);


                sw.WriteLine("");
                sw.WriteLine("#プロキシ設定");
                // Booleans are written as "True" or "False"; Load lowercases the value before
                // comparing, so they read back correctly.
                sw.WriteLine("Proxy = " + this.UseProxy);
                sw.WriteLine("AutoProxy = " + this.UseAutoProxy);
                sw.WriteLine("PacAddress = " + this.PacAddress);
                sw.WriteLine("ProxyAddress = " + this.ProxyAddress);

                sw.WriteLine("ProxyAuth = " + this.UseProxyAuth);
                if (this.UseProxyAuth) {
                    sw.WriteLine("ProxyUsrAcc = " + this.ProxyAuth.UsrAcc);
                    sw.WriteLine("ProxyPassword = " + StringEncryption.ProtectString(this.ProxyAuth.Password, "Telbevio Client Proxy"));
                } else {
                    sw.WriteLine("ProxyUsrAcc = ");
                    sw.WriteLine("ProxyPassword = ");
                }

                sw.WriteLine("");
                sw.WriteLine("#アップロード分割設定");
                sw.WriteLine("UploadDivideSize = " + uploadDivideSize);

                sw.WriteLine("");
                sw.WriteLine("#セキュリティ");
                // The key is written only when non-empty, so a missing EncryptKey line leaves the
                // field unchanged on Load.
                if ((EncryptKey != null) && (EncryptKey.Length > 0)) {
                    sw.WriteLine("EncryptKey = " + StringEncryption.ProtectString(EncryptKey, "Telbevio Client EncryptKey"));
                }

                sw.WriteLine("");
                sw.WriteLine("#BMST Client AP");
                sw.WriteLine("StartUp = " + this.startup);
                sw.WriteLine("StartUpWait = " + this.startupwait);
                sw.WriteLine("DriveLetter = " + this.driveletter);
                sw.WriteLine("NetworkDrive = " + this.networkdrive);

                sw.WriteLine("");
                sw.WriteLine("TemporaryPath = " + this.temporaryPath);
                sw.WriteLine("ShowUserID = " + this.showUserID);
                sw.WriteLine("UserToLower = " + this.userToLower);
                if (this.optionsTimeout > 0) {
                    sw.WriteLine("OptionsTimeout = " + this.optionsTimeout);
                }

                // SettingFile changes only after every line was written, so a failed save leaves
                // it pointing at the previous file.
                this.SettingFile = filePath;
                sw.Flush();
                sw.Close();
            } catch (System.UnauthorizedAccessException) {
                return;
            } catch (System.IO.IOException) {
                return;
            } catch (Exception e) {
                // Any other exception is reported with the display name and the exception text.
                MessageBox.Show("接続先「" + DisplayName + "」はエラーにより保存できませんでした。\r\n" + e.Message, "保存の失敗", MessageBoxButtons.OK, MessageBoxIcon.Error);
            } finally {
                if (sw != null) {
                    sw.Close();
                }
            }

        }

        /// <summary>
        /// 設定をファイルへ保存する
        /// </summary>
        public void Save() {
            // Requires SettingFile to have been set by Load, by Save(path) or by the property; a
            // null path makes StreamWriter throw, which the general catch reports.
            Save(settingFile);
        }

        /// <summary>
        /// 自動設定または手動設定されたプロキシアドレスを取得する
        /// </summary>
        /// <returns>プロキシアドレス</returns>
        public string GetProxyAddress() {
            // In automatic mode the WinHTTP PAC lookup for FullPath decides the proxy, and a null
            // result makes GetServerRoot show an error and stop. In manual mode the result is
            // ProxyAddress, "" when none is set.
            return this.UseAutoProxy ? WinHTTP.GetProxyForUrlUsingPac(this.FullPath, this.PacAddress) : this.ProxyAddress;
        }

        /// <summary>
        /// （パスを含まない）ServerRootがタイトル画面の入力で取得できるときと、
        /// ServerRootがパスを含んでいる場合はServerRootが取得できるが、
        /// FullPath認証&ServerRootパスを含まないでないと取得できないので注意。
        /// </summary>
        /// <returns></returns>
        public string GetServerRoot() {
            // Returns the scheme-and-host prefix of FullPath derived from the server's
            // PROPFIND-style reply, or null after showing a message. Certificate, login and
            // proxy-login failures ask the user, then restart the loop with a fresh connection.
            bool authentication = this.IsAuthentication;
            bool retryAuthentication = false;
            bool retryProxyAuth = false;
            // The dialogs below work on these two objects, and each new pass builds its
            // credentials from them.
            AuthInfomation tmpAuthInfo = this.AuthInfo;
            AuthInfomation tmpProxyAuthInfo = this.ProxyAuth;

            // Set once before the loop, so every pass and the certificate prompt refer to the same
            // URL.
            policy.ServerURL = FullPath;
            // Each pass builds its own connection, so changes from a prompt (accepted certificate
            // errors, new credentials) apply on the next attempt; the loop ends only through a
            // return or an exception leaving the catch blocks.
            while (true) {
                HttpWebResponse response = null;
                Stream responseStream = null;
                if (Policy == null) {
                    throw new NullReferenceException("Policyがnull");
                }
                if (LogManager == null) {
                    throw new NullReferenceException("LogManagerがnull");
                }
                try {
                    WebDAVConnection connection = null;

                    if (this.UseProxy) {
                        // プロキシ使用
                        string proxyAddress = this.GetProxyAddress();
                        if (proxyAddress == null) {
                            MessageBox.Show(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 27), Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 11), MessageBoxButtons.OK, MessageBoxIcon.Error);
                            return null;
                        } else {
                            WebProxy proxy = new WebProxy(proxyAddress);
                            // The test reads this.ProxyAuth.UsrAcc, but the credential itself is
                            // built from tmpProxyAuthInfo.
                            if (this.ProxyAuth.UsrAcc.Length > 0) {
                                // プロキシ認証を使用
                                proxy.Credentials = new NetworkCredential(tmpProxyAuthInfo.UsrAcc, tmpProxyAuthInfo.Password);
                            }
                            connection = new WebDAVConnection(this.Policy, this.LogManager, proxy, this.DisplayName);
                        }
                    } else {
                        // プロキシ非対応
                        connection = new WebDAVConnection(this.Policy, this.LogManager, this.DisplayName);
                    }
                    // 暗号化鍵追加
                    if ((this.EncryptKey != null) && (this.EncryptKey.Length > 0)) {
                        connection.EncryptKey = this.EncryptKey;
                    }
                    connection.HttpVersion = this.UseHttpVersion;
                    connection.UserToLower = this.UserToLower;

                    // The flag starts from IsAuthentication and turns true after a login prompt,
                    // so later passes send credentials on the first request instead of waiting for
                    // a 401.
                    if (authentication) {
                        // 既に認証を必要とされた場合は最初から認証を行います
                        connection.AddCredential(tmpAuthInfo);
                    }

                    // A server that does not answer as WebDAV ends the method with an error
                    // message and null; nothing is retried.
                    if (connection.IsDAVServer(FullPath) == false) {
                        MessageBox.Show(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 10), Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 11), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return null;
                    }

                    // 接続
                    string path = connection.ReplaceUserPath(FullPath);
                    System.Xml.XmlDocument xmldoc = new System.Xml.XmlDocument();
                    System.Xml.XmlNode multistatus = null;
                    // The connection maps FullPath to the path that is queried (ReplaceUserPath);
                    // the href check below compares against this mapped path, not against
                    // FullPath.
                    response = connection.GetCollectionProperty(path);
                    responseStream = response.GetResponseStream();
                    xmldoc.Load(responseStream);
                    responseStream.Close();

                    // Matching on LocalName finds the multistatus element whatever namespace
                    // prefix the server uses.
                    foreach (System.Xml.XmlNode node in xmldoc.ChildNodes) {
                        if (node.LocalName == "multistatus") {
                            multistatus = node;
                        }
                    }

                    string serverRoot = null;
                    string foldertype = "";
                    // A reply counts only when multistatus exists and its first child has
                    // children.
                    if ((multistatus != null) && (multistatus.FirstChild.HasChildNodes)) {
                        foreach (System.Xml.XmlNode node in multistatus.ChildNodes) {
                            if (node.LocalName == "response") {
                                foreach (System.Xml.XmlNode nodechild in node.ChildNodes) {
                                    if (nodechild.LocalName == "href") {
                                        // The href is unescaped and given a trailing slash so it
                                        // compares equal to the slash-terminated path.
                                        string hrefpath = System.Uri.UnescapeDataString(nodechild.InnerText);
                                        hrefpath = hrefpath.EndsWith("/") ? hrefpath : hrefpath + "/";
                                        if (path.EndsWith(hrefpath)) {
                                            serverRoot = path.Substring(0, path.Length - hrefpath.Length) + "/";
                                        }
                                    } else if (nodechild.LocalName == "propstat") {
                                        foreach (System.Xml.XmlNode nodechildprop in nodechild.ChildNodes) {
                                            if (nodechildprop.LocalName == "prop") {
                                                foreach (System.Xml.XmlNode nodechildpropertyName in nodechildprop.ChildNodes) {
                                                    if (nodechildpropertyName.LocalName == "foldertype") {
                                                        foldertype = nodechildpropertyName.InnerXml;
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                                if (serverRoot != null) {
                                    // A matching href without a non-empty foldertype property
                                    // throws; the general catch then shows the message and the
                                    // method returns null.
                                    if (string.IsNullOrEmpty(foldertype)) {
                                        // 対応しているかどうかは foldertype プロパティがあるかどうか
                                        throw new Exception(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 12));
                                    }
                                    return serverRoot;
                                }
                            }
                        }
                    }
                    // No response had an href matching the path; this also reaches the general
                    // catch and yields null.
                    throw new Exception(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 14));
                } catch (Exceptions.TrustFailureException te) {
                    // The user decides whether to connect despite the certificate errors; on
                    // acceptance the loop retries with the same Policy, otherwise null is
                    // returned.
                    if (!te.ConformConnectOnSSLWithError(FullPath, Policy)) {
                        // 接続しない
                        return null;
                    }
                    continue;
                } catch (Exceptions.ConnectFailureException) {
                    // A connection failure is reported once and not retried.
                    MessageBox.Show(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 21), Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 22), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                } catch (Exceptions.UnauthorizedException) {
                    // ユーザー認証を求められた場合
                    // 認証画面を表示
                    Forms.DAVAuth dlg = new Forms.DAVAuth(tmpAuthInfo, retryAuthentication, false, showUserID);
                    // The dialog gets tmpAuthInfo and a flag telling it whether this is a repeat
                    // prompt; cancelling ends the method with null.
                    if (DialogResult.Cancel == dlg.ShowDialog()) {
                        return null;
                    }
                    // DAVAuthで設定してThis instanceを返却するのでAuthInfo.Passwordは不要。
                    authentication = true;
                    // From now on the credential is sent with every request, and any further
                    // prompt is marked as a retry.
                    retryAuthentication = true;
                    continue;

                } catch (Exceptions.ProxyAuthenticationRequiredException) {
                    // プロキシ認証を求められた場合
                    // プロキシ認証画面を表示
                    Forms.DAVAuth dlg = new Forms.DAVAuth(tmpProxyAuthInfo, retryProxyAuth, true, showUserID);
                    // Same pattern for the proxy: cancelling returns null, and confirming retries
                    // with tmpProxyAuthInfo as the proxy credentials.
                    if (DialogResult.Cancel == dlg.ShowDialog()) {
                        return null;
                    }
                    retryProxyAuth = true;
                    continue;
                } catch (Exceptions.WebDAVMethodException wme) {
                    // 404 and 403 get their own messages; any other status shows the generic
                    // WebDAV error text followed by the exception message.
                    if (wme.StatusCode == HttpStatusCode.NotFound) {
                        MessageBox.Show(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 15), Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 16), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    } else if (wme.StatusCode == HttpStatusCode.Forbidden) {
                        MessageBox.Show(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 17), Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 18), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    } else {
                        MessageBox.Show(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 23) + wme.Message, Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 24), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return null;
                } catch (Exceptions.WebDAVException we) {
                    MessageBox.Show(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 23) + we.Message, Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 24), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                } catch (Exception e) {
                    MessageBox.Show(Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 25) + e.Message, Common.Resource.ResourceMessage.GetMessage(typeof(DAVSetting), 26), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                } finally {
                    // Runs after every pass, including the ones that continue, so each attempt's
                    // response is released before the next connection is built.
                    if (responseStream != null) {
                        responseStream.Close();
                    }
                    if (response != null) {
                        response.Close();
                    }
                }
            }

        }

        /// <summary>
        /// アプリケーションデータフォルダを含む設定ファイル保存場所のパスを取得する
        /// </summary>
        /// <returns></returns>
        public static string GetDefaultSettingFilePath() {
            // Appends a fixed relative folder to the roaming application data folder; the folder
            // is not checked or created here.
            return System.Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\BIGLOBE\MeshStorage Client AP";
        }

        /// <summary>
        /// クローンを作成する
        /// </summary>
        /// <returns></returns>
        public Object Clone() {
            // Starts from a new instance, so the log defaults from the constructor are set and
            // then overwritten. SettingFile is not copied, so Save() on the clone needs
            // SettingFile set or a path given.
            DAVSetting dav = new DAVSetting();
            // Going through the CERFile setter loads the certificate again into the clone's own
            // policy, with the same error box if the file cannot be read.
            dav.CERFile = this.CERFile;
            dav.DisplayName = this.DisplayName;
            dav.IsAuthentication = this.IsAuthentication;
            dav.Policy.Expired = this.Policy.Expired;
            dav.Policy.UntrustRoot = this.Policy.UntrustRoot;
            dav.Policy.WrongUsage = this.Policy.WrongUsage;
            // The address string builds a new WebProxy for the clone; an empty address leaves the
            // clone without a proxy.
            dav.ProxyAddress = this.ProxyAddress;
            dav.ProxyAuth.UsrAcc = this.ProxyAuth.UsrAcc;
            dav.ProxyAuth.RequestUri = this.ProxyAuth.RequestUri;
            dav.ProxyAuth.AuthType = this.ProxyAuth.AuthType;
            dav.ProxyAuth.Password = this.ProxyAuth.Password;
            dav.FullPath = this.FullPath;
            dav.ServerRoot = this.ServerRoot;
            dav.UploadDivideSize = this.UploadDivideSize;
            dav.UseProxy = this.UseProxy;
            dav.UseProxyAuth = this.UseProxyAuth;
            dav.UseAutoProxy = this.UseAutoProxy;
            dav.PacAddress = this.PacAddress;
            dav.AuthInfo.UsrAcc = this.AuthInfo.UsrAcc;
            dav.AuthInfo.RequestUri = this.AuthInfo.RequestUri;
            dav.AuthInfo.AuthType = this.AuthInfo.AuthType;
            dav.AuthInfo.Password = this.AuthInfo.Password;
            dav.EncryptKey = this.EncryptKey;
            dav.HttpVersion = this.HttpVersion;
            dav.LogManager.FileOption = this.LogManager.FileOption;
            dav.LogManager.LogPath = this.LogManager.LogPath;
            dav.LogManager.Level = this.LogManager.Level;
            dav.Startup = this.Startup;
            dav.StartupWait = this.StartupWait;
            dav.Driveletter = this.Driveletter;
            dav.NetworkDrive = this.NetworkDrive;
            dav.TemporaryPath = this.TemporaryPath;
            dav.OpenWithOffice = this.OpenWithOffice;
            dav.UseTrashBox = this.UseTrashBox;
            dav.TrashBoxExpire = this.TrashBoxExpire;
            // These three have no setters, so the private fields of the new instance are assigned
            // directly.
            dav.showUserID = this.showUserID;
            dav.userToLower = this.userToLower;
            dav.optionsTimeout = this.optionsTimeout;
            return dav;
        }

        /// <summary>
        /// 未取得のディスク*.iniファイル番号を探索する
        /// </summary>
        /// <returns></returns>
        public static string GetEmptyFileName() {
            // Probes disk1, disk2, and so on in ApplicationDataDir and returns the first name with
            // no file; with disk1.ini and disk2.ini present the result is disk3.ini. Nothing is
            // created, so two calls before a save return the same name.
            for (int i = 1;; i++) {
                string ownSettingFile = Constants.ApplicationDataDir + "\\disk" + i.ToString() + SETTING_FILE_EXTENSION;
                if (!File.Exists(ownSettingFile)) {
                    return ownSettingFile;
                }
            }
        }

        /// <summary>
        /// すべてのTelbevio Disk設定ファイルを取得する
        /// </summary>
        /// <returns></returns>
        public static string[] GetAllSettingFiles() {

            // The per-user folder is created if missing, but the common folder is only read when
            // it exists; per-user files come first in the returned array.
            if (!Directory.Exists(Constants.ApplicationDataDir)) {
                Directory.CreateDirectory(Constants.ApplicationDataDir);
            }
            List<string> iniFiles = new List<string>();
            foreach (string file in Directory.GetFiles(Constants.ApplicationDataDir)) {
                // The extension comparison is case-sensitive, so a file ending in ".INI" is not
                // returned.
                if (Path.GetExtension(file) == DAVSetting.SETTING_FILE_EXTENSION) {
                    iniFiles.Add(file);
                }
            }
            if (Directory.Exists(Constants.CommonApplicationDataDir)) {
                foreach (string file in Directory.GetFiles(Constants.CommonApplicationDataDir)) {
                    if (Path.GetExtension(file) == DAVSetting.SETTING_FILE_EXTENSION) {
                        iniFiles.Add(file);
                    }
                }
            }
            return iniFiles.ToArray();
        }
    }
}
