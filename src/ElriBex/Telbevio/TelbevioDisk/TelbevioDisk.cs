/*
 * Presents a WebDAV server folder as a local Dokan drive. Each callback turns the Windows path
 * into a server URL, checks and updates the shared metadata map in cacheCtl, and talks to the
 * server through the one WebDAVConnection that Init builds. Init must complete before any callback
 * runs, because it creates the connection and the controllers the callbacks use; Unmount disposes
 * the cache and lock controllers and shuts the log repository. An open goes through CreateFile,
 * which builds a TelbevioContext and, for writing, a local temporary file. ReadFile and WriteFile
 * work on that file or on the content cache, and CleanupFile then uploads content, pushes times
 * and attributes, releases locks and deletes. Paths in the virtual store skip the server and map
 * to local files, and connectionErrorCount is shared across callbacks so that repeated connection
 * failures raise ConnectionError.
 */
using System;
using System.IO;
using System.Collections;
using System.Threading;
using System.Diagnostics;
using System.Net;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using System.ServiceProcess;

using log4net;
using log4net.Core;
using log4net.Appender;
using log4net.Layout;
using log4net.Repository.Hierarchy;
using log4net.Config;
using log4net.Repository;

using ElriBex.Common.Resource;

using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.Connection.Exceptions;
using ElriBex.Telbevio.Connection.Container;

using ElriBex.Telbevio.TelbevioDisk.Exceptions;
using ElriBex.Telbevio.TelbevioDisk.Connection;
using ElriBex.Telbevio.TelbevioDisk.Container;
using ElriBex.Telbevio.TelbevioDisk.Common;
using ElriBex.Telbevio.TelbevioDisk.Common.Forms;
using ElriBex.Telbevio.TelbevioDisk.Cache;
using ElriBex.Telbevio.TelbevioDisk.Control;
using ElriBex.Telbevio.TelbevioDisk.Launcher;


namespace ElriBex.Telbevio.TelbevioDisk
{
    public class TelbevioDisk : Dokan.DokanOperations
    {
        /// <summary>
        /// Key under which GetDiskFreeSpace keeps its DiskSpaceCache. It lives in the same MetaData
        /// map as the path entries, so that map holds both kinds of value, and any reader of this
        /// key must cast the entry to DiskSpaceCache.
        /// </summary>
        protected const string DISK_FREE_SPACE = "disk_free_space";

        /// <summary>
        /// The field initializer gives a logger in the default repository so the field is never
        /// null. The constructor then replaces it with a logger in the repository named after the
        /// setting's display name. The repository name read from it later,
        /// logger.Logger.Repository.Name, is passed to the connection and to every controller, so
        /// they all log into this mount's repository.
        /// </summary>
        public log4net.ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);

        /// <summary>
        /// The single server connection. It stays null until Init reaches its connection step, so
        /// no callback may run before Init returns a non-null value. Every server request in this
        /// class goes through it, including credentials added during login prompts.
        /// </summary>
        private WebDAVConnection con = null;

        /// <summary>
        /// Mount settings loaded from the setting file: server paths, proxy and credential choices,
        /// logging options, the temporary folder and the trash-box options. Init writes an accepted
        /// certificate policy back into it and saves it.
        /// </summary>
        DAVSetting setting;

        /// <summary>
        /// Drive record that Init fills with the credentials finally used, the primary and user
        /// names from the connection, and then saves. Unmount deletes it.
        /// </summary>
        protected DriveInf driveInf;

        protected string driveLetter;

        /// <summary>
        /// Owns the MetaData map, which callers lock through MetaData.SyncRoot, and the content
        /// cache that ReadFile and WriteToTempFile read file bodies through. Its ReadStart and
        /// ReadEnd events drive the tray status through the two handlers below.
        /// </summary>
        protected CacheControler cacheCtl;

        /// <summary>
        /// Tracks local and server WebDAV locks per server path. CreateFile takes the locks,
        /// CleanupFile releases them, MoveFile renames them, and the upload and property requests
        /// read lock tokens from it.
        /// </summary>
        protected LockControler lockCtl;

        /// <summary>
        /// Serializes work on a single server path. Each callback that touches a path calls Enter
        /// and pairs it with an Exit in a finally block; the last Exit argument is a call-site
        /// number used in logs.
        /// </summary>
        protected OperateControler operateCtl;

        /// <summary>
        /// Guards server requests made against a parent folder: listing, upload, folder creation,
        /// move, delete and the quota query. Most of those callbacks wrap the request in Enter and
        /// Exit on the parent path.
        /// </summary>
        protected OperateControler serverFolderCtl;

        /// <summary>
        /// Serializes FindFiles per directory path. It is separate from operateCtl, which the
        /// listing helpers take for each child entry while this one is held.
        /// </summary>
        protected OperateControler findFilesCtl;

        /// <summary>
        /// Registry of files currently open for content through CreateFile, keyed by server path. A
        /// later open of the same path reuses the registered SharedObject, and listings add these
        /// entries so that a file that is open but not yet uploaded still shows.
        /// </summary>
        protected WriteFileControler writeFileCtl;

        /// <summary>
        /// Maps selected paths to a local folder instead of the server. Init sets Enable on it only
        /// when the mount target is a root or primary folder.
        /// </summary>
        protected VirtualStoreControler virtualStoreCtl;

        /// <summary>
        /// Optional per-application rules from the accessControls configuration section.
        /// ConfigurationManager.GetSection returns null when the section is missing, and a load
        /// error is logged; in both cases the field stays null and no application or extension
        /// limits apply.
        /// </summary>
        protected ElriBex.Telbevio.TelbevioDisk.Config.AccessControls accessControls = null;

        /// <summary>
        /// Counts connection failures that persist after all three retries. The first one shows a
        /// tooltip; when a second follows before any success resets the count, ConnectionError is
        /// raised instead. Successful lookups in CreateFile and in both listing helpers set the
        /// count back to 0.
        /// </summary>
        protected int connectionErrorCount = 0;

        protected bool ready = false;

        /// <summary>
        /// Raised with this instance as sender once connectionErrorCount exceeds 1, after the three
        /// retries of a lookup or listing have failed.
        /// </summary>
        public event EventHandler ConnectionError;

        /// <summary>
        /// Raised by OutputDebugInformation with the open StreamWriter as sender, so that
        /// subscribers can append their own state to the same debug file.
        /// </summary>
        public event EventHandler DebugProxy;

        public string DriveLetter
        {
            get { return driveLetter; }
        }

        public log4net.ILog Logger
        {
            get { return logger; }
        }

        public bool Ready
        {
            get { return ready; }
            set { ready = value; }
        }

        /// <summary>
        /// Builds the per-mount logging setup only; nothing touches the server until Init. A
        /// repository named after the display name is reused or created. If it has no appenders, a
        /// RollingFileAppender is added. Every appender is then pointed at the configured log file,
        /// and the root level is set from the configured level.
        /// </summary>
        public TelbevioDisk(DAVSetting setting, string driveLetter)
        {
            this.setting = setting;
            this.driveLetter = driveLetter;

            ILoggerRepository repo = null;
            // GetRepository throws LogException when no repository of that name exists, and that
            // is the cue to create one. Setting Configured marks the new repository as set up,
            // since it never reads a configuration file.
            try
            {
                repo = LogManager.GetRepository(setting.DisplayName);
            }
            catch (LogException)
            {
                repo = LogManager.CreateRepository(setting.DisplayName);
                repo.Configured = true;
            }

            // A new repository has no appenders. Adding one here gives the loop below something to
            // configure, while a reused repository keeps the appenders it already has.
            if (repo.GetAppenders().Length == 0)
            {
                Hierarchy h = (Hierarchy)repo;
                FileAppender f = new RollingFileAppender();
                h.Root.AddAppender(f);
            }

            // Each line carries date, thread, level, logger name and message, for example "...
            // [12] INFO  TelbevioDisk - CreateFile@...".
            PatternLayout a = new PatternLayout("%d [%-2t] %-5p %-20c - %m%n");
            // The foreach casts every appender to FileAppender, so the repository is expected to
            // hold only file appenders. Nothing is changed when file logging is switched off.
            foreach (FileAppender f in repo.GetAppenders())
            {
                if (setting.LogManager.FileOption)
                {
                    // Rolls by size at 100 * 1024 * 1024 = 104857600 bytes. A MaxSizeRollBackups
                    // of -1 keeps every backup, and a positive CountDirection gives each new
                    // backup the next higher number, so older backups keep theirs.
                    if (f is RollingFileAppender)
                    {
                        ((RollingFileAppender)f).MaxFileSize = 100 * 1024 * 1024;
                        ((RollingFileAppender)f).MaxSizeRollBackups = -1;
                        ((RollingFileAppender)f).CountDirection = 1;
                        ((RollingFileAppender)f).RollingStyle = RollingFileAppender.RollingMode.Size;
                    }
                    f.File = setting.LogManager.LogPath;
                    f.Layout = a;
                    f.Encoding = System.Text.Encoding.UTF8;
                    // ActivateOptions applies the new File, Layout and Encoding. Until it runs,
                    // log4net keeps using the appender's earlier options.
                    f.ActivateOptions();
                }
            }
            Hierarchy h2 = (Hierarchy)repo;
            // Configured levels 0 to 3 map to Error, Warn, Info and Debug. Any other number leaves
            // the root level as it was. With file logging off the root level is Off, so the whole
            // repository is silent.
            if (setting.LogManager.FileOption)
            {
                switch (setting.LogManager.Level)
                {
                    case 0:
                        h2.Root.Level = Level.Error;
                        break;
                    case 1:
                        h2.Root.Level = Level.Warn;
                        break;
                    case 2:
                        h2.Root.Level = Level.Info;
                        break;
                    case 3:
                        h2.Root.Level = Level.Debug;
                        break;
                    default:
                        break;
                }
            }
            else
            {
                h2.Root.Level = Level.Off;
            }

            // From here on every log call and every repository name passed to the connection and
            // controllers come from the per-mount repository, not the default one.
            logger = LogManager.GetLogger(setting.DisplayName, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
        }

        /// <summary>
        /// Subscribed in Init to cacheCtl.ReadEnd; it returns the tray status to Normal when a
        /// content read finishes. The ReadStart handler below sets it to Read.
        /// </summary>
        void cacheCtl_ReadEnd()
        {
            TelbevioDiskForm.ChangeNotifyStatus(NotifyStatus.Normal);
        }

        void cacheCtl_ReadStart()
        {
            TelbevioDiskForm.ChangeNotifyStatus(NotifyStatus.Read);
        }

        /// <summary>
        /// Loads DAVSetting from the given file path and then runs the main constructor.
        /// </summary>
        public TelbevioDisk(string settingFile, string driveLetter) :
            this(new DAVSetting(settingFile), driveLetter)
        {
        }

        /// <summary>
        /// Prepares a mount and returns the connection, or null when any step is abandoned. The
        /// steps run in order: clear the temporary folder, build and configure the connection,
        /// repeat the server check until it passes or the user cancels, wait for the mounter
        /// service, create the controllers and save the drive record, and finally list the root
        /// once for a root or primary target. The controllers exist only after the service step, so
        /// a caller must not mount when null comes back.
        /// </summary>
        public WebDAVConnection Init(Form waitForm)
        {
            try
            {
                // Deletes the whole temporary folder left by an earlier session. Any error is
                // ignored, and CreateTempFile creates the folder again when it is missing.
                string serverCacheDirectory = setting.ReplacedTemporaryPath;
                if (Directory.Exists(serverCacheDirectory))
                {
                    Directory.Delete(serverCacheDirectory, true);
                }
            }
            catch
            {
            }
            System.Net.WebProxy prox = null;

            Version version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            // UserAgent is static, so this value applies to every WebDAVConnection in the process,
            // for example "Telbevio-Disk/" followed by the four-part assembly version.
            WebDAVConnection.UserAgent = "Telbevio-Disk/" + version.ToString();
            // The certificate policy carries the server URL it belongs to; the trust-failure
            // branch below saves this policy into the setting file.
            setting.Policy.ServerURL = setting.FullPath;
            if (setting.UseProxy)
            {
                string proxyAddress = setting.GetProxyAddress();
                // A proxy setting that yields no address ends Init with null and no message.
                if (proxyAddress == null) return null;
                prox = new System.Net.WebProxy(proxyAddress);
                con = new WebDAVConnection(setting.Policy, setting.LogManager, prox, logger.Logger.Repository.Name);
            }
            else
            {
                con = new WebDAVConnection(setting.Policy, setting.LogManager, logger.Logger.Repository.Name);
            }
            // A null or empty key leaves the connection's own default in place.
            if (setting.EncryptKey != null && setting.EncryptKey.Length > 0)
            {
                con.EncryptKey = setting.EncryptKey;
            }
            con.HttpVersion = setting.UseHttpVersion;

            con.UserToLower = setting.UserToLower;
            // Upload size is passed on to the connection here; CleanupFile reads it back from
            // con.UploadDivideSize for each Upload it creates.
            con.UploadDivideSize = setting.UploadDivideSize;

            if (setting.IsAuthentication)
            {
                con.LogManager.WriteLog("Use Auth from File\r\n");
                con.AddCredential(setting.AuthInfo);
            }
            // Only logs the proxy in use; con.Proxy is dereferenced here, so the connection
            // constructors are relied on to give it a proxy object in both branches.
            if (con.Proxy.Address != null)
            {
                con.LogManager.WriteLog("Proxy: " + con.Proxy.Address.ToString() + "\r\n");
            }
            if (setting.UseProxy)
            {
                con.LogManager.WriteLog("Use Proxy\r\n");
                if (setting.UseProxyAuth)
                {
                    con.LogManager.WriteLog("Use Proxy Auth from File\r\n");
                    con.AddProxyCredential(setting.ProxyAuth);
                }
            }
            con.LogManager.ConsoleOption = false;
            // CookieURI is cleared before the first request, so the check below starts without a
            // cookie target.
            con.CookieURI = null;
            // OptionsTimeout is given in seconds and the connection expects milliseconds: 30
            // becomes 30000. Zero or a negative value keeps the connection default.
            if (setting.OptionsTimeout > 0)
            {
                con.OptionsTimeOut = setting.OptionsTimeout * 1000;
            }

            // These flags go to the login dialogs as their third constructor argument. They are
            // false for the first prompt and become true once the user has supplied credentials,
            // or accepted a certificate, during this loop.
            bool useProxyAnonymous = false;
            bool useAnonymous = false;
            string target = setting.FullPath;
            // Repeats the server check until it passes. A login prompt that is answered adds
            // credentials and continues, an accepted certificate falls out of the catch and loops
            // again, and refusal, cancel or any other failure returns null. The finally shows the
            // wait form again after every attempt, even one that returns.
            while (true)
            {
                try
                {
                    // False means the server answered, but not as a WebDAV server, which ends Init
                    // after an error message.
                    if (!con.IsDAVServer(target))
                    {
                        waitForm.Hide();
                        MessageBox.Show(ResourceMessage.GetMessage(typeof(DAVSetting), 10), ResourceMessage.GetMessage(typeof(DAVSetting), 11), MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return null;
                    }
                    break;
                }
                catch (TrustFailureException e)
                {
                    waitForm.Hide();
                    // The user is asked whether to connect despite the certificate problem. A
                    // refusal rethrows the exception out of Init. Acceptance saves the
                    // connection's updated policy to the setting file, and the loop then runs the
                    // check again.
                    if (!e.ConformConnectOnSSLWithError(target, setting.Policy))
                    {
                        throw e;
                    }
                    useAnonymous = true;
                    setting.Policy = con.CertificatePolicy;
                    setting.Save();
                }
                catch (UnauthorizedException e)
                {
                    // An expired password is not retried: the user is warned and Init returns null
                    // without a login prompt. Other 401 replies open the login dialog.
                    if (e.Reason != null && e.Reason == "Password Expired")
                    {
                        MessageBox.Show(ResourceMessage.GetMessage(typeof(TelbevioDisk), 30), ResourceMessage.GetMessage(typeof(TelbevioDisk), 31), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return null;
                    }
                    waitForm.Hide();
                    // The dialog fills a fresh AuthInfomation. On OK it is added to the connection
                    // and the check repeats; Cancel ends Init with null.
                    AuthInfomation newAuth = new AuthInfomation();
                    DAVAuth auth = new DAVAuth(newAuth, useAnonymous, false, setting.ShowUserID);
                    if (DialogResult.Cancel == auth.ShowDialog())
                    {
                        return null;
                    }
                    else
                    {
                        con.AddCredential(newAuth);
                        useAnonymous = true;
                        continue;
                    }
                }
                catch (ProxyAuthenticationRequiredException)
                {
                    // A proxy login request is handled like the server one, except that the dialog
                    // is opened in proxy mode and the credentials go to AddProxyCredential.
                    waitForm.Hide();
                    AuthInfomation newProxyAuth = new AuthInfomation();
                    DAVAuth auth = new DAVAuth(newProxyAuth, useProxyAnonymous, true, setting.ShowUserID);
                    if (DialogResult.Cancel == auth.ShowDialog())
                    {
                        return null;
                    }
                    else
                    {
                        con.AddProxyCredential(newProxyAuth);
                        useProxyAnonymous = true;
                        continue;
                    }
                }
                catch (WebDAVException e)
                {
                    // Any other WebDAV failure shows the target URL with the error message and
                    // ends Init.
                    waitForm.Hide();
                    MessageBox.Show(ResourceMessage.GetMessage(typeof(TelbevioDisk), 1) + target + " " + e.Message, ResourceMessage.GetMessage(typeof(TelbevioDisk), 2), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return null;
                }
                finally
                {
                    // Runs after every pass through the try, so the wait form is shown again
                    // whenever the loop continues.
                    waitForm.Show();
                }
            }

            ServiceController sc = null;
            try
            {
                sc = new ServiceController("TelbevioDiskMounter", ".");
                // Polls the mounter service status up to 300 times, 100 ms apart, which is about
                // 30 seconds, before warning and returning null. Refresh is needed because
                // ServiceController caches Status between reads.
                for (int i = 0; i < 300; i++)
                {
                    sc.Refresh();
                    if (sc.Status == ServiceControllerStatus.Running) break;
                    Thread.Sleep(100);
                }
                if (sc.Status != ServiceControllerStatus.Running)
                {
                    MessageBox.Show(ResourceMessage.GetMessage(typeof(TelbevioDisk), 33), ResourceMessage.GetMessage(typeof(TelbevioDisk), 32), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return null;
                }
            }
            catch (Exception e1)
            {
                // Any exception while checking the service is logged and also ends Init with null;
                // the finally still closes the controller.
                logger.Error(e1, e1);
                return null;
            }
            finally
            {
                if (sc != null)
                {
                    sc.Close();
                }
            }

            // The cache name is the drive letter, an underscore and the setting file's base name.
            // For example "Z" with a setting file named office.xml gives "Z_office".
            cacheCtl = new CacheControler(driveLetter + "_" + Path.GetFileNameWithoutExtension(setting.SettingFile), con, setting, this);
            cacheCtl.ReadStart += new CacheControler.ReadEventHandler(cacheCtl_ReadStart);
            cacheCtl.ReadEnd += new CacheControler.ReadEventHandler(cacheCtl_ReadEnd);
            // Three separate serializers: ServerFolder for parent-folder requests, Operate for
            // per-path callbacks, and FindFiles for listings. The names appear in
            // OutputDebugInformation.
            serverFolderCtl = new OperateControler("ServerFolder", logger.Logger.Repository.Name);
            operateCtl = new OperateControler("Operate", logger.Logger.Repository.Name);
            findFilesCtl = new OperateControler("FindFiles", logger.Logger.Repository.Name);

            // The lock controller shares operateCtl with the callbacks and sends its requests
            // through the same connection.
            lockCtl = new ElriBex.Telbevio.TelbevioDisk.Control.LockControler(con, operateCtl, driveLetter, logger.Logger.Repository.Name);
            writeFileCtl = new WriteFileControler(logger.Logger.Repository.Name);
            virtualStoreCtl = new VirtualStoreControler(driveLetter, logger.Logger.Repository.Name);

            // Saves the credentials the check loop ended with, which may be the ones typed into a
            // dialog, together with the primary and user names reported by the connection.
            driveInf = new DriveInf(driveLetter, setting.SettingFile);
            AuthInfomation authInfo = new AuthInfomation();
            authInfo.UsrAcc = con.Credential.UserName;
            authInfo.Password = con.Credential.Password;
            driveInf.AuthInfo = authInfo;
            driveInf.Primary = con.Primary;
            driveInf.UID = con.User;
            driveInf.Save();

            try
            {
                // A missing section gives null and a load error is only logged; either way no
                // access rules apply afterwards.
                accessControls = (ElriBex.Telbevio.TelbevioDisk.Config.AccessControls)System.Configuration.ConfigurationManager.GetSection("accessControls");
            }
            catch (Exception e)
            {
                logger.Error(e, e);
            }

            // For a root or primary target, the mount root is listed once so that virtualStoreCtl
            // learns the real top-level names and can keep virtual folders apart from them.
            // metaroot gets its own child list so FindFilesSub can fill it and store it as the
            // root's cache entry.
            WebDAVResourceCache metaroot = null;
            string folderType = cacheCtl.GetFolderType(target);
            if (folderType == "root" || folderType == "primary")
            {
                virtualStoreCtl.Enable = true;
                metaroot = new WebDAVResourceCache(true);
                metaroot.Children = new List<string>();
                ArrayList files = new ArrayList();
                Dictionary<string, FileType> addedfiles = new Dictionary<string, FileType>();
                // No Dokan info is passed, so FindFilesSub skips the timeout reset, and infoId 0
                // marks this listing in logs and controller calls.
                FindFilesSub(target, ref metaroot, files, addedfiles, null, 0);
                virtualStoreCtl.RegisterTopFolders(addedfiles);
            }
            return con;
        }

        /// <summary>
        /// Turns a Dokan path into the server URL. Backslashes become slashes, the leading
        /// separator is dropped and the rest is appended to setting.FullPath, then ReplaceUserPath
        /// and RemoveLastSlash normalize the result. For example "\docs\a.txt" becomes FullPath
        /// followed by "docs/a.txt". "\" and an empty or null name map to FullPath itself. Cache,
        /// lock and write registries are keyed by this result.
        /// </summary>
        protected string FileNameToDAVFullPath(string filename)
        {
            if (!String.IsNullOrEmpty(filename) && filename.Length > 1)
            {
                filename = filename.Replace("\\", "/");
                return WebDAVConnection.RemoveLastSlash(con.ReplaceUserPath(setting.FullPath + filename.Substring(1)));
            }
            return WebDAVConnection.RemoveLastSlash(con.ReplaceUserPath(setting.FullPath));
        }

        /// <summary>
        /// Cuts at the last '/': "/a/b/c" gives "/a/b". A string without '/' comes back unchanged.
        /// A trailing slash would make the parent the same path without it, which is why callers
        /// pass names already stripped by RemoveLastSlash.
        /// </summary>
        protected string GetParentPath(string childPath)
        {
            int pos = childPath.LastIndexOf("/");
            if (pos == -1)
            {
                return childPath;
            }
            return childPath.Substring(0, pos);
        }

        /// <summary>
        /// Removes the server root from the full URL but keeps one leading slash. With ServerRoot
        /// "/dav/" and full path "/dav/docs/a.txt", Substring(5 - 1 = 4) gives "/docs/a.txt".
        /// </summary>
        protected string FileNameToDAVRelativePath(string filename)
        {
            string ret = FileNameToDAVFullPath(filename);
            return ret.Substring(setting.ServerRoot.Length - 1); /*  configの最後は/なので*/
        }

        /// <summary>
        /// Builds a context of size 0 with no access bits, ReadWrite sharing and FileMode.Open,
        /// flagged as a directory. It is used for the root and for directories opened or created
        /// without a server lookup.
        /// </summary>
        protected TelbevioContext GetDefaultDirectoryContext(string filename, string processName)
        {
            TelbevioContext context = new TelbevioContext(0, processName, 0, FileShare.ReadWrite, FileMode.Open, FileOptions.None);
            context.IsDirectory = true;
            return context;
        }

        /// <summary>
        /// Gives the context an empty temporary file that will receive the whole new content, and
        /// stamps creation and modification with the current time. ContentsUpdated is set at once,
        /// so CleanupFile uploads the file even if nothing is ever written, which is how an empty
        /// new file reaches the server. Used for Create, CreateNew, Truncate and an OpenOrCreate of
        /// a file not found.
        /// </summary>
        protected void CreateTempFileForWrite(TelbevioContext context, string filename)
        {
            DateTime now = DateTime.Now;
            context.SetTime(now, now);
            string localPath = CreateTempFile();

            // Shared for writing as in CreateTempFileForAppend, so Upload can open and lock the file under Mono.
            context.SetStream(localPath, new FileStream(localPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));

            context.ContentsUpdated = true;
            // WriteMode is what WriteFile, SetEndOfFileSub and FlushFileBuffers check before
            // touching the stream.
            context.WriteMode = true;

            logger.Info("Create for Write FileStream:" + context.LocalPath);
        }

        /// <summary>
        /// Prepares local storage for an existing file opened for writing. If the context already
        /// has a stream, because another handle shares the same object, it only sets WriteMode and
        /// reuses that stream. Otherwise it attaches an empty temporary file. The server content is
        /// not copied here; WriteFile and SetEndOfFileSub call WriteToTempFile for that whenever
        /// the context reports StreamActive as false.
        /// </summary>
        protected void CreateTempFileForAppend(TelbevioContext context, string filename)
        {
            try
            {
                // The stream check and SetStream run under StreamLock, so two threads using this
                // context cannot each attach their own temporary file.
                lock (context.StreamLock)
                {
                    if (context.FileStream != null)
                    {
                        context.WriteMode = true;
                        logger.Info("Create for Append FileStream (Shared):" + context.LocalPath + "/Size=" + context.FileSize);
                        return;
                    }
                    string localPath = CreateTempFile();

                    context.SetStream(localPath, new FileStream(localPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite));
                    context.WriteMode = true;
                }
                logger.Info("Create for Append FileStream:" + context.LocalPath + "/Size=" + context.FileSize);
            }
            catch (Exception e)
            {
                logger.Error("Create for Append FileStream Error:" + context.LocalPath + " " + e.Message, e);
                // Rethrown after logging; CreateFile catches it and answers with a tooltip and
                // access denied.
                throw e;
            }
        }

        /// <summary>
        /// Creates an empty, uniquely named file in the temporary folder and returns its path.
        /// FileMode.CreateNew fails on an existing name, so a collision retries with a new GUID. A
        /// missing folder is created and the attempt repeated, while a folder that cannot be
        /// created throws at once. Any other failure is logged and retried, up to 0x10000 = 65536
        /// attempts before FileNotFoundException.
        /// </summary>
        protected string CreateTempFile()
        {
            string serverCacheDirectory = setting.ReplacedTemporaryPath;
            for (int i = 0; i < 0x10000; i++)
            {
                string localPath;
                try
                {
                    // The name is "tmp", the GUID as 32 hex digits without dashes (format "N"),
                    // and ".tmp", placed directly in the temporary folder.
                    localPath = serverCacheDirectory + @"\tmp" + System.Guid.NewGuid().ToString("N") + ".tmp";
                    // The stream is closed at once; callers open the file again with their own
                    // FileStream and sharing mode.
                    new FileStream(localPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.ReadWrite).Close();
                    return localPath;

                }
                catch (DirectoryNotFoundException)
                {
                    try
                    {
                        Directory.CreateDirectory(serverCacheDirectory);
                        logger.Debug("CreateTempFile CreateDirectory:" + serverCacheDirectory);
                    }
                    catch (Exception e2)
                    {
                        logger.Error("CreateTempFile CreateDirectory Failed:" + e2.Message);
                        throw new FileNotFoundException("テンポラリフォルダを作成できません。");
                    }
                    continue;
                }
                catch (IOException e)
                {
                    // An IOException other than a missing folder, such as a name clash, is logged
                    // as a warning and the loop tries again with a new name.
                    logger.Warn("CreateTempFile Failed:" + e.Message);
                    continue;
                }
                catch (Exception e)
                {
                    logger.Error("CreateTempFile Failed:" + e.Message);
                    continue;
                }
            }
            logger.Error("CreateTempFile Failed 0x10000 times.");
            throw new FileNotFoundException("テンポラリファイルを作成できません。");
        }

        /// <summary>
        /// Appends a timestamped dump from each controller to a per-drive text file on the desktop,
        /// for example "TelbevioDisk[Z]Debug.txt". DebugProxy subscribers then write their part
        /// into the same writer. Errors are shown in a message box and not returned. The writer is
        /// closed in the try and again in the finally; StreamWriter accepts the second Close.
        /// </summary>
        public void OutputDebugInformation()
        {
            StreamWriter sw = null;
            try
            {
                sw = new StreamWriter(Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + "\\TelbevioDisk[" + driveLetter + "]Debug.txt", true);
                sw.WriteLine("-----------" + DateTime.Now.ToString() + "-----------");

                cacheCtl.Debug(sw);

                lockCtl.Debug(sw);

                writeFileCtl.Debug(sw);

                serverFolderCtl.Debug(sw, "ServerFolder");

                operateCtl.Debug(sw, "Operate");

                findFilesCtl.Debug(sw, "FindFiles");

                if (DebugProxy != null)
                {
                    DebugProxy.Invoke(sw, new EventArgs());
                }

                sw.Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(e.Message + "\r\n" + e.StackTrace);
            }
            finally
            {
                if (sw != null)
                {
                    sw.Close();
                }
            }
        }

        /// <summary>
        /// Byte-range locks are accepted without doing anything; 0 reports success to Dokan.
        /// Sharing between handles is enforced with WebDAV locks in CreateFile instead.
        /// </summary>
        public int LockFile(string filename, long offset, long length, Dokan.DokanFileInfo info)
        {
            return 0;
        }

        /// <summary>
        /// Like LockFile, unlocking a byte range always reports success and changes nothing.
        /// </summary>
        public int UnlockFile(string filename, long offset, long length, Dokan.DokanFileInfo info)
        {
            return 0;
        }

        /// <summary>
        /// Opens or creates a handle and returns 0 or a negative Windows error code. After
        /// resolving the process name it handles the root and the virtual store. It then finds the
        /// entry's metadata from an already open handle in writeFileCtl, from the MetaData cache,
        /// or through up to three server lookups, and applies access rules, read-only and lock
        /// checks. Finally it prepares a local file according to the mode, takes a WebDAV lock, and
        /// registers the handle. Whenever completed is still false at the end, the finally disposes
        /// the context.
        /// </summary>
        public int CreateFile(string filename, Dokan.FileAccessEx access, System.IO.FileShare share, System.IO.FileMode mode, System.IO.FileOptions options, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            string processName = "";
            try
            {
                // The process name is lowercased once. Later comparisons with accessControls
                // entries and with "explorer" and "dllhost" use it, and it stays empty when the
                // process has already exited.
                Process p = Process.GetProcessById((int)(info.ProcessId));
                processName = p.ProcessName.ToLower();
                p.Close();
            }
            catch (Exception e)
            {
                logger.Error(e, e);
            }

            // The drive root is never looked up on the server; it always opens as a directory and
            // keeps the requested access, share, mode and options.
            if (filename == "\\")
            {
                context = GetDefaultDirectoryContext(filename, processName);
                context.Access = access;
                context.Share = share;
                context.FileMode = mode;
                context.Options = options;

                info.Context = context;
                info.IsDirectory = true;
                return 0;
            }

            // A context is attached before the checks. Later branches replace it, and the finally
            // disposes whichever context the local variable holds when the open fails.
            context = new TelbevioContext(0, processName, access, share, mode, options);
            info.Context = context;

            // Names of 248 UTF-8 bytes or more are refused with -123 before any server call. Only
            // the last path component is measured: for example 83 Japanese characters take 83 * 3
            // = 249 bytes and are refused, while 247 ASCII characters pass.
            if (Encoding.UTF8.GetBytes(Path.GetFileName(filename)).Length >= 248)
            {
                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 7), Path.GetFileName(filename)), ResourceMessage.GetMessage(typeof(TelbevioDisk), 8), ToolTipIcon.Error, logger);
                return -123;
            }

            // Gives Dokan 2 minutes (120000 ms) before this request times out, to cover the server
            // lookup below.
            Dokan.DokanNet.DokanResetTimeout(2 * 60 * 1000, info);

            // davFilename is the key for operateCtl, writeFileCtl, lockCtl and MetaData throughout
            // the rest of the method.
            string davFilename = FileNameToDAVFullPath(filename);
            bool completed = false;

            try
            {
                // Held until the finally, so no other callback works on the same path during this
                // open.
                operateCtl.Enter(davFilename, info.InfoId);

                WebDAVResourceCache metacache = null;

                bool getCache = true;

                // Anything under "\Recycled" is refused with access denied before any lookup or
                // local file is made.
                if (filename.StartsWith("\\Recycled"))
                {
                    logger.Debug("CreateFile Recycled ERROR_ACCESS_DENIED");
                    return -5;
                }

                // Virtual-store paths are served from a local folder. The mode is checked against
                // what exists locally, the context is rebuilt from the local item's size, times
                // and attributes, and, when accessControls is configured, only applications marked
                // VirtualStore "true" may open them. These handles never touch the server.
                if (virtualStoreCtl.IsVirtualPath(filename))
                {
                    try
                    {
                        bool isFile = File.Exists(virtualStoreCtl.GetVirtualPath(filename));
                        bool isDirectory = Directory.Exists(virtualStoreCtl.GetVirtualPath(filename));

                        // Only Open, CreateNew and Truncate are checked against what exists
                        // locally. Create and OpenOrCreate pass, and the FileStream below creates
                        // the file when it is missing.
                        switch (mode)
                        {
                            case FileMode.Open:
                                if (!(isFile || isDirectory))
                                {
                                    logger.Info("CreateFile in Virtual Store ERROR_FILE_NOT_FOUND@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options);
                                    return -2;
                                }
                                break;
                            case FileMode.CreateNew:
                                if (isFile || isDirectory)
                                {
                                    logger.Info("CreateFile in Virtual Store ERROR_ALREADY_EXISTS@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options);
                                    return -183;
                                }
                                break;
                            case FileMode.Truncate:
                                if (!(isFile || isDirectory))
                                {
                                    logger.Info("CreateFile in Virtual Store ERROR_FILE_NOT_FOUND@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options);
                                    return -2;
                                }
                                break;
                        }
                        if (isDirectory)
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(virtualStoreCtl.GetVirtualPath(filename));
                            context = new TelbevioContext(0, processName, access, share, mode, options);
                            context.SetTime(dirInfo.CreationTime, dirInfo.LastWriteTime);
                            context.Attributes = dirInfo.Attributes;
                        }
                        else
                        {
                            FileInfo fileInfo = new FileInfo(virtualStoreCtl.GetVirtualPath(filename));
                            // A missing file gets size 0, because FileInfo.Length throws for a
                            // file that does not exist.
                            context = new TelbevioContext(isFile ? fileInfo.Length : 0, processName, access, share, mode, options);
                            context.SetTime(fileInfo.CreationTime, fileInfo.LastWriteTime);
                            context.Attributes = fileInfo.Attributes;
                        }
                        info.Context = context;
                        // Access control here is a whitelist. When rules are configured, an
                        // application not marked for the virtual store is refused even though the
                        // local item exists.
                        if (accessControls != null)
                        {
                            bool found = false;
                            foreach (ElriBex.Telbevio.TelbevioDisk.Config.ApplicationElement a in accessControls.Applications)
                            {
                                if (context.ProcessName == a.Name && a.VirtualStore == "true")
                                {
                                    found = true;
                                    break;
                                }
                            }
                            if (!found)
                            {
                                logger.Info("CreateFile in Virtual Store ERROR_ACCESS_DENIED (Not in white list)@" + info.InfoId + "/P" + info.ProcessId + "(" + context.ProcessName + ")/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options);
                                return -5;
                            }
                        }

                        info.IsDirectory = isDirectory;
                        context.IsDirectory = isDirectory;

                        if (!info.IsDirectory)
                        {
                            // A stream is opened only when some access bit is set, so an open that
                            // only queries attributes holds no handle on the local file. The Dokan
                            // access value is cast directly to FileAccess and the requested share
                            // is passed through. An IOException, such as a local sharing conflict,
                            // is answered with ERROR_SHARING_VIOLATION.
                            if (access != 0)
                            {
                                try
                                {
                                    context.SetStream(virtualStoreCtl.GetVirtualPath(filename), new FileStream(virtualStoreCtl.GetVirtualPath(filename), mode, (FileAccess)access, share));
                                    context.ContentsUpdated = true;
                                }
                                catch (IOException)
                                {
                                    logger.Info("CreateFile in Virtual Store ERROR_SHARING_VIOLATION@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options);
                                    return -32;
                                }
                            }
                        }

                        // Virtual contexts are marked writable; later callbacks test Virtual first
                        // and act on the local item instead of the server.
                        context.Virtual = true;
                        context.WriteMode = true;

                        logger.Info("CreateFile in Virtual Store@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options + "/Directory:" + info.IsDirectory);

                        // getCache and completed are set so that the finally keeps the context
                        // rather than disposing it.
                        getCache = false;
                        completed = true;

                        return 0;
                    }
                    catch (Exception e)
                    {
                        logger.Error(e, e);
                        return -1;
                    }
                }

                // If the path is already open through another handle, the new handle shares that
                // handle's SharedObject, so both see the same stream, size and times. No server
                // lookup is made for this open.
                WriteFileInfo webDAVWriteFileInfo = writeFileCtl.Get(davFilename);
                if (getCache && webDAVWriteFileInfo != null)
                {
                    getCache = false;
                    if (webDAVWriteFileInfo.SharedObject == null)
                    {
                        logger.Error("CreateFile WriteFileInfo SharedObject is Null@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options + "/WriteFileInfo:" + webDAVWriteFileInfo + " ERROR_SHARING_VIOLATION");
                    }
                    // The context is built from the open file's shared object, so it shows unsaved
                    // size and times instead of the server's.
                    context = new TelbevioContext(webDAVWriteFileInfo.SharedObject, processName, access, share, mode, options);

                    info.Context = context;
                    info.IsDirectory = false;

                    // The cached entry is read only for reference; the decisions in this branch
                    // come from the shared object and the lock controller.
                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        metacache = cacheCtl.MetaData[davFilename];
                    }

                    // CreateNew on a path that is already open is always answered with already
                    // exists.
                    if (mode == FileMode.CreateNew)
                    {
                        logger.Info("CreateFile WriteFileInfo@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + " ERROR_ALREADY_EXISTS");
                        return -183;
                    }

                    // Any read or write access checks lockCtl against the existing handles' access
                    // and share. A conflict is answered with ERROR_SHARING_VIOLATION.
                    if (((FileAccess)context.Access & FileAccess.ReadWrite) != 0)
                    {
                        bool ignore = false;
                        if (lockCtl.IsLocked(context.LockDiscovery, davFilename, context.Access, context.Share, info.InfoId, out ignore))
                        {
                            logger.Info("CreateFile WriteFileInfo@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/First:" + webDAVWriteFileInfo.FirstProcess + "/LockCount:" + lockCtl.GetLockCount(davFilename) + " ERROR_SHARING_VIOLATION");
                            return -32;
                        }
                    }
                    // Two delete-on-close conflicts with the open file. A new handle with access
                    // but without delete sharing is refused when the context built from the shared
                    // object already reports DeleteOnClose. A new delete-on-close handle is
                    // refused when it does not.
                    if ((access != 0) && ((share & FileShare.Delete) == 0) && context.DeleteOnClose)
                    {
                        logger.Info("CreateFile WriteFileInfo@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/First:" + webDAVWriteFileInfo.FirstProcess + "/LockCount:" + lockCtl.GetLockCount(davFilename) + " Share Delete ERROR_SHARING_VIOLATION");
                        return -32;
                    }
                    if (((options & FileOptions.DeleteOnClose) != 0) && !context.DeleteOnClose)
                    {
                        logger.Info("CreateFile WriteFileInfo@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/First:" + webDAVWriteFileInfo.FirstProcess + "/LockCount:" + lockCtl.GetLockCount(davFilename) + " DeleteOnClose ERROR_SHARING_VIOLATION");
                        return -32;
                    }
                    logger.Debug("CreateFile Found in WriteFileInfo@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options + "/First:" + webDAVWriteFileInfo.FirstProcess + "/LockCount:" + lockCtl.GetLockCount(davFilename));
                }

                // Finds the metadata in the cache or on the server and applies the access checks.
                // Normally the loop runs once. When lockCtl reports a lock that may be ignored,
                // continue re-tests getCache, so the lookup repeats only while the entry was not
                // found, and otherwise the loop is left just as break would leave it.
                while (getCache)
                {
                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        metacache = cacheCtl.MetaData[davFilename];
                    }

                    // A missing or invalid cache entry triggers up to three server lookups. Each
                    // transient failure retries on attempts 0 and 1 and returns an error code on
                    // attempt 2.
                    if (metacache == null || !metacache.Valid)
                    {
                        logger.Info("CreateFile@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options);
                        for (int i = 0; i < 3; ++i)
                        {
                            try
                            {
                                metacache = new WebDAVResourceCache(true);
                                // CreateWebDAVItem throws when the entry is missing. On success
                                // the fresh resource replaces the cache entry before the mode
                                // checks, so even a CreateNew refused just below leaves a valid
                                // entry behind.
                                metacache.Resource = WebDAVResource.CreateWebDAVItem(con, setting.ServerRoot, davFilename, logger);
                                logger.Debug("CreateFile@" + info.InfoId + "/to cache ServerFolderReadOnly:" + metacache.Resource.ServerFolderReadOnly);
                                lock (cacheCtl.MetaData.SyncRoot)
                                {
                                    cacheCtl.MetaData[davFilename] = metacache;
                                }
                                // The entry exists on the server, so CreateNew is answered with
                                // ERROR_ALREADY_EXISTS (-183) and no local file is made.
                                if (mode == FileMode.CreateNew)
                                {
                                    logger.Info("CreateFile@" + info.InfoId + "/P" + info.ProcessId + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + " ERROR_ALREADY_EXISTS");
                                    return -183;
                                }

                                // newInstance builds the context from the server metadata.
                                // ExistsOnServer lets CleanupFile push times and attributes as
                                // property updates instead of passing them to the content updater.
                                context = TelbevioContext.newInstance(metacache.Resource, processName, access, share, mode, options);
                                context.ExistsOnServer = true;
                                info.Context = context;
                                getCache = false;
                                break;
                            }
                            catch (UnauthorizedException)
                            {
                                logger.Warn("CreateFile@" + info.InfoId + " UnauthorizedException:" + filename);
                                // Attempts 0 and 1 retry; after the third 401 the open is answered
                                // with access denied and no login prompt, since Init is the only
                                // place that asks.
                                if (i < 2)
                                {
                                    continue;
                                }
                                return -5;
                            }
                            catch (ConnectFailureException)
                            {
                                logger.Warn("CreateFile@" + info.InfoId + " ConnectFailureException:" + filename);
                                if (i < 2)
                                {
                                    continue;
                                }
                                // After the third connect failure the shared counter rises. The
                                // first such open shows a tooltip; a second in a row raises
                                // ConnectionError instead. Both return access denied.
                                ++connectionErrorCount;
                                if (connectionErrorCount > 1)
                                {
                                    if (ConnectionError != null)
                                    {
                                        ConnectionError.Invoke(this, new EventArgs());
                                    }
                                    return -5;
                                }
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                                return -5;
                            }
                            catch (KeepAliveFailureException)
                            {
                                logger.Warn("CreateFile@" + info.InfoId + " KeepAliveFailureException:" + filename);
                                if (i < 2)
                                {
                                    continue;
                                }
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                                return -5;
                            }
                            catch (InternalServerErrorException)
                            {
                                logger.Warn("CreateFile@" + info.InfoId + " Internal Server Error:" + filename);
                                if (i < 2)
                                {
                                    continue;
                                }
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 11), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                                return -5;
                            }
                            catch (WebDAVException e)
                            {
                                // For HTTP errors, a response header X-NG-CHECK-WRITABLE of
                                // "false" marks the target folder read-only on the provisional
                                // context. A 404 for Open or Truncate caches a non-existing entry
                                // that keeps that flag and answers file not found. A 404 with a
                                // creating mode returns nothing, so the lookup repeats until the
                                // three attempts are spent and the open then goes on as a new
                                // file. A 403 caches a forbidden entry and answers access denied.
                                if (e.InnerException != null && e.InnerException is WebException)
                                {
                                    WebException w = (WebException)e.InnerException;
                                    if (w.Status == WebExceptionStatus.ProtocolError)
                                    {
                                        string refuse = ((HttpWebResponse)w.Response).Headers["X-NG-CHECK-WRITABLE"];
                                        if (refuse != null && refuse == "false")
                                        {
                                            context.ServerFolderReadOnly = true;
                                        }
                                        if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.NotFound)
                                        {
                                            if (mode == FileMode.Open || mode == FileMode.Truncate)
                                            {
                                                metacache = new WebDAVResourceCache(false);
                                                metacache.Forbidden = context.ServerFolderReadOnly;
                                                lock (cacheCtl.MetaData.SyncRoot)
                                                {
                                                    cacheCtl.MetaData[davFilename] = metacache;
                                                }
                                                logger.Info("CreateFile@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + " ERROR_FILE_NOT_FOUND");
                                                return -2;
                                            }
                                        }
                                        else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Forbidden)
                                        {
                                            // The forbidden entry is cached as existing, so a
                                            // later open of the path takes the cache branch and is
                                            // refused with access denied without a request.
                                            metacache = new WebDAVResourceCache(true);
                                            metacache.Forbidden = true;
                                            lock (cacheCtl.MetaData.SyncRoot)
                                            {
                                                cacheCtl.MetaData[davFilename] = metacache;
                                            }
                                            logger.Info("CreateFile@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + " ERROR_ACCESS_DENIED");
                                            return -5;
                                        }
                                        else
                                        {
                                            logger.Error(w, w);
                                            return -1;
                                        }
                                    }
                                    else
                                    {
                                        logger.Error(w, w);
                                        return -1;
                                    }
                                }
                                else
                                {
                                    logger.Error(e, e);
                                    return -1;
                                }
                            }
                            catch (Exception e)
                            {
                                logger.Error("CreateFile Error:" + filename);
                                logger.Error(e, e);
                                return -1;
                            }
                        }
                        // Reached after a successful lookup or after the attempts have run out on
                        // a 404 with a creating mode; in both cases the failure streak is cleared.
                        connectionErrorCount = 0;
                        info.IsDirectory = context.IsDirectory;
                    }
                    else
                    {
                        // A valid cache entry answers without a request. An entry that exists but
                        // is forbidden gives access denied. A missing entry gives file not found
                        // for Open and Truncate, and otherwise becomes a new file that inherits
                        // the cached read-only flag of its folder. An existing entry opened with
                        // CreateNew gives already exists.
                        logger.Info("CreateFile(cache)@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + "/Options:" + options);
                        if (metacache.Exist && metacache.Forbidden)
                        {
                            logger.Info("CreateFile(cache)@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + " ERROR_ACCESS_DENIED");
                            return -5;
                        }
                        if (!(metacache.Exist))
                        {
                            if (mode == FileMode.Open || mode == FileMode.Truncate)
                            {
                                logger.Info("CreateFile(cache)@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + " ERROR_FILE_NOT_FOUND");
                                return -2;
                            }
                            context.ServerFolderReadOnly = metacache.Forbidden;
                        }
                        if (metacache.Exist && mode == FileMode.CreateNew)
                        {
                            logger.Info("CreateFile(cache)@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + mode + "/Access:" + access + "/Share:" + share + " ERROR_ALREADY_EXISTS");
                            return -183;
                        }
                        // Only an entry carrying server metadata replaces the provisional context;
                        // a non-existing entry keeps the context built above.
                        if (metacache.Resource != null)
                        {
                            context = TelbevioContext.newInstance(metacache.Resource, processName, access, share, mode, options);
                            info.Context = context;
                            logger.Info("CreateFile(cache)@" + info.InfoId + "/ServerAtt:" + metacache.Resource.Attributes + "/ServerSize:" + metacache.Resource.FileSize + "/ServerLock:" + (metacache.Resource.LockDiscovery != null ? (metacache.Resource.LockDiscovery.IsEmpty ? "Empty" : "True") : "False"));
                        }
                        info.IsDirectory = context.IsDirectory;
                        // getCache stays true when the entry does not exist. After the loop that
                        // value makes OpenOrCreate start from an empty file rather than append to
                        // existing content.
                        if (metacache.Exist)
                        {
                            getCache = false;
                            context.ExistsOnServer = true;
                        }
                    }
                    // Per-application extension rules. For a matching process name, an extension
                    // entry equal to the file's lowercase extension, which Path.GetExtension
                    // returns with its dot (".docx"), or equal to "*" is applied: access "none"
                    // blocks every open, and "read" blocks opens that ask for write access.
                    if (accessControls != null)
                    {
                        string extension = Path.GetExtension(davFilename).ToLower();
                        string proc = context.ProcessName;
                        foreach (ElriBex.Telbevio.TelbevioDisk.Config.ApplicationElement a in accessControls.Applications)
                        {
                            if (proc == a.Name)
                            {
                                foreach (ElriBex.Telbevio.TelbevioDisk.Config.ExtensionElement e in a.Extensions)
                                {
                                    if (e.Extension == extension || e.Extension == "*")
                                    {
                                        if ((e.Access == "read" && ((FileAccess)context.Access & FileAccess.Write) != 0) || e.Access == "none")
                                        {
                                            TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 12), Path.GetFileName(davFilename)), ResourceMessage.GetMessage(typeof(TelbevioDisk), 13), ToolTipIcon.Warning, logger);
                                            return -5;
                                        }
                                    }
                                }
                            }
                        }
                    }

                    // Write access into a folder the server reported as not writable is refused
                    // before any local file is made.
                    if (((FileAccess)context.Access & FileAccess.Write) != 0)
                    {
                        logger.Info("CreateFile@" + info.InfoId + "/ServerFolderReadOnly:" + context.ServerFolderReadOnly);
                        if (context.ServerFolderReadOnly)
                        {
                            logger.Info("CreateFile@" + info.InfoId + "/P" + info.ProcessId + " ERROR_ACCESS_DENIED (ServerFolderReadOnly)");
                            return -5;
                        }
                    }

                    // Read or write access is checked against the locks held by other handles. A
                    // conflict gives ERROR_SHARING_VIOLATION; a lock that lockCtl asks to ignore
                    // goes back to the loop head, as described above.
                    if (((FileAccess)context.Access & FileAccess.ReadWrite) != 0)
                    {
                        bool ignore = false;
                        if (lockCtl.IsLocked(context.LockDiscovery, davFilename, context.Access, context.Share, info.InfoId, out ignore))
                        {
                            logger.Info("CreateFile@" + info.InfoId + "/P" + info.ProcessId + "ERROR_SHARING_VIOLATION");
                            return -32;
                        }
                        else if (ignore)
                        {
                            logger.Debug("CreateFile Retry Open@" + info.InfoId + "/P" + info.ProcessId + "ERROR_SHARING_VIOLATION");
                            continue;
                        }
                    }

                    break;
                }

                // Logs the size, directory flag and number of handles sharing the same object;
                // SharedObject is dereferenced here, so every context that reaches this point
                // carries one.
                logger.Info("CreateFile@" + info.InfoId + "/Size:" + context.FileSize + "/Directory:" + info.IsDirectory + "/Ref:" + context.SharedObject.OpenedCount);
                // Chooses how the local file is prepared. Open with write access attaches an
                // append file whose content is loaded later. OpenOrCreate does the same for an
                // existing file but starts a fresh file when the entry was not found (getCache
                // still true). Create, CreateNew and Truncate always start from an empty temporary
                // file. A read-only attribute refuses writing through Open and OpenOrCreate, and
                // refuses Create.
                switch (mode)
                {
                    case FileMode.Open:
                        if (((FileAccess)access & FileAccess.Write) != 0)
                        {
                            if ((context.Attributes & FileAttributes.ReadOnly) != 0)
                            {
                                logger.Info("CreateFile@" + info.InfoId + "/P" + info.ProcessId + " ERROR_ACCESS_DENIED(ReadOnly)");
                                return -5;
                            }
                            try
                            {
                                CreateTempFileForAppend(context, filename);
                            }
                            catch (Exception)
                            {
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 14), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 15), ToolTipIcon.Error, logger);
                                return -5;
                            }
                        }
                        break;
                    case FileMode.OpenOrCreate:
                        // getCache still true means no existing entry was found, so the new file
                        // starts empty and will be uploaded at cleanup even if nothing is written.
                        if (getCache)
                        {
                            try
                            {
                                CreateTempFileForWrite(context, filename);
                                break;
                            }
                            catch (Exception)
                            {
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 14), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 15), ToolTipIcon.Error, logger);
                                return -5;
                            }
                        }
                        else if (((FileAccess)access & FileAccess.Write) != 0)
                        {
                            if ((context.Attributes & FileAttributes.ReadOnly) != 0)
                            {
                                logger.Info("CreateFile@" + info.InfoId + "/P" + info.ProcessId + " ERROR_ACCESS_DENIED(ReadOnly)");
                                return -5;
                            }
                            try
                            {
                                CreateTempFileForAppend(context, filename);
                            }
                            catch (Exception)
                            {
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 14), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 15), ToolTipIcon.Error, logger);
                                return -5;
                            }
                        }
                        break;
                    case FileMode.Create:
                        // Create replaces an existing file, so a read-only attribute blocks it
                        // even when the requested access looks read-only.
                        if ((context.Attributes & FileAttributes.ReadOnly) != 0)
                        {
                            logger.Info("CreateFile@" + info.InfoId + "/P" + info.ProcessId + " ERROR_ACCESS_DENIED(ReadOnly)");
                            return -5;
                        }
                        try
                        {
                            CreateTempFileForWrite(context, filename);
                        }
                        catch (Exception)
                        {
                            TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 14), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 15), ToolTipIcon.Error, logger);
                            return -5;
                        }
                        break;
                    case FileMode.CreateNew:
                        try
                        {
                            CreateTempFileForWrite(context, filename);
                        }
                        catch (Exception)
                        {
                            TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 14), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 15), ToolTipIcon.Error, logger);
                            return -5;
                        }
                        break;
                    case FileMode.Truncate:
                        // Truncate without write access is refused with access denied before a
                        // temporary file is made.
                        if (((FileAccess)access & FileAccess.Write) == 0)
                        {
                            return -5;
                        }
                        try
                        {
                            CreateTempFileForWrite(context, filename);
                        }
                        catch (Exception)
                        {
                            TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 14), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 15), ToolTipIcon.Error, logger);
                            return -5;
                        }
                        break;
                    default:
                        break;
                }

                // DeleteOnClose on the context is what CleanupFile checks to drop the content
                // cache and, for the last handle, delete the file on the server.
                if ((options & FileOptions.DeleteOnClose) != 0)
                {
                    context.DeleteOnClose = true;
                    logger.Debug("CreateFile@" + info.InfoId + "/P" + info.ProcessId + " DeleteOnClose");
                }

                // Picks the WebDAV lock scope. Directories get none, and so do attribute-only
                // opens unless they are delete-on-close. A share mode allowing neither read nor
                // write gives Exclusive, any other gives Shared: for example Share=None gives
                // Exclusive and Share=Read gives Shared.
                LockScope scope = LockScope.None;
                if (!info.IsDirectory)
                {
                    if (context.DeleteOnClose || context.Access != 0)
                    {
                        if ((context.Share & FileShare.ReadWrite) == 0)
                        {
                            scope = LockScope.Exclusive;
                        }
                        else
                        {
                            scope = LockScope.Shared;
                        }
                    }
                }

                if (scope != LockScope.None)
                {
                    // No lock is requested in a folder the server reported as read-only; Locked
                    // stays false, so CleanupFile skips Unlock.
                    if (context.ServerFolderReadOnly)
                    {
                        logger.Debug("CreateFile@" + info.InfoId + "/Lock Not Executed:ServerFolderReadOnly");
                    }
                    else
                    {
                        // The Dokan access and share values are cast straight to the lock
                        // controller's enums. The returned LockDiscovery stays on the context, and
                        // CleanupFile builds its If header from it when setting attributes.
                        context.LockDiscovery = lockCtl.Lock(context.LockDiscovery, davFilename, scope, (LockFileAccess)access, (LockFileShare)share, info.InfoId, info.ProcessId);
                        context.Locked = true;
                    }
                }

                // If the options carry any of the ReadOnly, Hidden or System bit values, those
                // bits alone replace the context attributes. For example options carrying the
                // Hidden value make the attributes exactly Hidden.
                if ((options & (FileOptions)(FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
                {
                    context.Attributes = (FileAttributes)options & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                    logger.Debug("CreateFile@" + info.InfoId + "/P" + info.ProcessId + " Options:" + options);
                }

                // Files are registered so that later opens of the same path share this
                // SharedObject and listings show the file before its upload. Directories are not
                // registered.
                if (!context.IsDirectory)
                {
                    writeFileCtl.Register(davFilename, new WriteFileInfo(filename, context.ProcessName, context.SharedObject), info.InfoId);
                }
                completed = true;
                return 0;
            }
            catch (Exception e)
            {
                logger.Error("CreateFile Error:" + filename);
                logger.Error(e, e);
                return -1;
            }
            finally
            {
                // Any early return or exception leaves completed false, so the context is disposed
                // here and operateCtl.Exit receives true as its second argument; a successful open
                // passes false.
                if (!completed && context != null)
                {
                    context.Dispose();
                }
                operateCtl.Exit(davFilename, !completed, info.InfoId, 101);
            }
        }

        /// <summary>
        /// Dokan's cleanup entry point. A context that is not a TelbevioContext is only logged and
        /// reported as success; otherwise the work is done by CleanupFile with the cleanup flag
        /// set.
        /// </summary>
        public int Cleanup(string filename, Dokan.DokanFileInfo info)
        {
            if (!(info.Context is TelbevioContext))
            {
                if(info.Context == null)
                {
                    logger.Error("Cleanup Unknown Object@" + info.InfoId + "/" + filename + " type=null.");
                }
                else
                {
                    logger.Error("Cleanup Unknown Object@" + info.InfoId + "/" + filename + " type=" + info.Context);
                }
                return 0;
            }
            return CleanupFile(filename, info, true);
        }

        /// <summary>
        /// Finishes a handle's changes on the server in a fixed order. It releases the WebDAV lock
        /// first, then pushes changed times alone or uploads changed content, then pushes changed
        /// attributes, and deletes on the server when this is the last delete-on-close handle. The
        /// finally then adjusts the metadata cache to match. The cleanup flag records that Dokan's
        /// cleanup ran, and a call with false logs when it never did.
        /// </summary>
        public int CleanupFile(string filename, Dokan.DokanFileInfo info, bool cleanup)
        {
            string davFilename = null;

            // Flags read by the finally. updateCache is set when the content path runs.
            // deleteCache and clearCache are copied from the context at the start, so they still
            // apply if a later step throws.
            bool updateCache = false;

            bool deleteCache = false;
            bool clearCache = false;
            try
            {
                TelbevioContext context = (TelbevioContext)info.Context;
                if (cleanup)
                {
                    context.Cleanuped = true;
                }
                else if (!context.Cleanuped)
                {
                    logger.Warn("CleanupFile Not Called Cleanup:" + filename);
                }

                // A context without a SharedObject has nothing to push.
                if (context.SharedObject == null) return 0;

                FileAttributes attr = context.Attributes;
                deleteCache = context.DeleteOnClose;
                clearCache = context.ClearCacheOnClose;

                davFilename = FileNameToDAVFullPath(filename);

                // Gives Dokan 5 minutes (300000 ms) for the requests and the upload below; the
                // upload loop extends this again while it runs.
                Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);

                operateCtl.Enter(davFilename, info.InfoId);

                // Logs only handles that may change something: any access other than plain Read,
                // or a read handle that denies write sharing.
                if (context.Access != 0)
                {
                    if ((FileAccess)context.Access != FileAccess.Read || (context.Share & FileShare.Write) == 0)
                    {
                        logger.Info("CleanupFile@" + info.InfoId + "/P" + info.ProcessId + "/Name:" + filename + "/Mode:" + context.FileMode + "/Access:" + context.Access + "/Share:" + context.Share + "/Atts:" + context.Attributes);
                    }
                }

                if (context.Virtual)
                {
                    //encryptfileでは、読み書きしているファイルが途中でクリーンアップされるため、クローズまで放置する。
                    return 0;
                }

                // The cached server resource, if any, is read under the MetaData lock and passed
                // to Unlock. On success the context forgets the lock, and the upload below then
                // finds no lock owned by this handle.
                if (context.Locked)
                {
                    WebDAVResourceCache cache = null;

                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        cache = cacheCtl.MetaData[davFilename];
                        if (lockCtl.Unlock((cache != null ? cache.Resource : null), davFilename, info.InfoId))
                        {
                            context.LockDiscovery = null;
                            context.Locked = false;
                        }
                    }
                }

                // A change of times only, with the content unchanged and no delete pending. A file
                // already on the server gets its creation and modification times as
                // X-NG-CreationDate and X-NG-LastModified, in UTC and RFC 1123 form (format "r").
                // Otherwise the context records them through SetContentUpdaterTimeUpdated. Either
                // way the cached resource takes the new times.
                if (!context.ContentsUpdated && context.TimeUpdated && !context.DeleteOnClose)
                {
                    if (context.ExistsOnServer)
                    {
                        logger.Debug("CleanupFile SetFileTime@" + info.InfoId + "/" + filename);
                        System.Collections.Specialized.NameValueCollection none = new System.Collections.Specialized.NameValueCollection();
                        System.Collections.Specialized.NameValueCollection queries = new System.Collections.Specialized.NameValueCollection();
                        string c = "";
                        string m = "";
                        // MinValue means the time was never set, so that header is left out. If
                        // both are unset, the request goes out with no time values.
                        if (context.CreatedTime != DateTime.MinValue)
                        {
                            c = context.CreatedTime.ToUniversalTime().ToString("r");
                            queries.Add("X-NG-CreationDate", c);
                        }
                        if (context.ModifiedTime != DateTime.MinValue)
                        {
                            m = context.ModifiedTime.ToUniversalTime().ToString("r");
                            queries.Add("X-NG-LastModified", m);
                        }
                        logger.Debug("CleanupFile Set Time :" + davFilename + " c[" + c + "] m[" + m + "]");

                        HttpWebResponse httpWebResponse = null;
                        System.IO.Stream st = null;
                        // Up to three attempts. The four transient failure types retry, any other
                        // error is logged and stops, and a third transient failure ends the loop
                        // silently. The finally closes the response stream and the response after
                        // each attempt.
                        for (int i = 0; i < 3; ++i)
                        {
                            try
                            {
                                httpWebResponse = con.PutPropertys(FileNameToDAVFullPath(filename), none, "DAV:", queries);
                                st = httpWebResponse.GetResponseStream();
                                int ch = 0;
                                StringBuilder stReadBuffer = new StringBuilder();
                                // The response body is read byte by byte to its end before the
                                // stream is closed; nothing else is done with it.
                                while ((ch = st.ReadByte()) != -1)
                                {
                                    stReadBuffer.Append((char)ch);
                                }
                                break;
                            }
                            catch (UnauthorizedException)
                            {
                                logger.Warn("CleanupFile UnauthorizedException:" + filename);
                                continue;
                            }
                            catch (ConnectFailureException)
                            {
                                logger.Warn("CleanupFile ConnectFailureException:" + filename);
                                continue;
                            }
                            catch (KeepAliveFailureException)
                            {
                                logger.Warn("CleanupFile KeepAliveFailureException:" + filename);
                                continue;
                            }
                            catch (InternalServerErrorException)
                            {
                                logger.Warn("CleanupFile InternalServerErrorException:" + filename);
                                continue;
                            }
                            catch (Exception e)
                            {
                                logger.Error("CleanupFile Set Time Error:" + filename + " c[" + c + "] m[" + m + "]");
                                logger.Error(e, e);
                                break;
                            }
                            finally
                            {
                                if (st != null)
                                {
                                    st.Close();
                                }
                                if (httpWebResponse != null)
                                {
                                    httpWebResponse.Close();
                                }
                            }
                        }
                    }
                    else
                    {
                        logger.Debug("CleanupFile SetContentUpdaterTimeUpdated@" + info.InfoId + "/" + filename);
                        context.SetContentUpdaterTimeUpdated();
                    }
                    // The cached resource gets the same times, so GetFileInformation on a new open
                    // shows them without a server request.
                    WebDAVResourceCache cache = null;
                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        cache = cacheCtl.MetaData[davFilename];
                        if (cache != null && cache.Resource != null)
                        {
                            if (context.CreatedTime != DateTime.MinValue)
                            {
                                cache.Resource.SetCreationDate(context.CreatedTime);
                            }
                            if (context.ModifiedTime != DateTime.MinValue)
                            {
                                cache.Resource.SetLastModified(context.ModifiedTime);
                            }
                        }
                    }

                }
                else if (context.ContentsUpdated || context.TimeUpdated)
                {

                    // Reached when content changed, or when times changed on a handle that is to
                    // be deleted. Delete-on-close only drops the content cache; otherwise the
                    // local file is flushed and uploaded.
                    updateCache = true;

                    if (context.DeleteOnClose)
                    {
                        logger.Debug("CleanupFile DeleteOnClose@" + info.InfoId + "/" + filename);
                        cacheCtl.Remove(davFilename);
                    }
                    else
                    {
                        logger.Debug("CleanupFile Upload@" + info.InfoId + "/" + filename + "/Size=" + context.FileSize + "/Lock Count=" + lockCtl.GetLockCount(davFilename));
                        // Flushing under StreamLock puts the whole content on disk before Upload
                        // opens the temporary file by path.
                        lock (context.StreamLock)
                        {
                            context.FileStream.Flush();
                        }

                        Upload upload = null;
                        // Times still at MinValue fall back to the current time for the upload.
                        DateTime fileCreatedTime = DateTime.Now;
                        DateTime fileModifiedTime = DateTime.Now;

                        if (context.CreatedTime != DateTime.MinValue)
                        {
                            fileCreatedTime = context.CreatedTime;
                        }
                        if (context.ModifiedTime != DateTime.MinValue)
                        {
                            fileModifiedTime = context.ModifiedTime;
                        }
                        // The lock token goes to Upload only when lockCtl still records a server
                        // lock taken by this same process. Otherwise the upload is sent without
                        // one.
                        LockInfo lockInfo = lockCtl.GetLockInfo(FileNameToDAVFullPath(filename));
                        // Up to three upload attempts. An attempt with no Errors ends the loop,
                        // and an attempt with errors runs again. Exceptions are not caught here,
                        // so they leave through the finally to the outer catch, which returns -1.
                        for (int i = 0; i < 3; ++i)
                        {
                            try
                            {
                                serverFolderCtl.Enter(GetParentPath(davFilename), info.InfoId);
                                // Upload receives the temporary file, the target URL, the
                                // connection's policy, log, credentials, proxy, split size and
                                // last cookie, the cache controller and connection, the optional
                                // lock token and both times.
                                upload = new Upload(context.LocalPath, FileNameToDAVFullPath(filename), 0, -1, con.CertificatePolicy, con.LogManager, con.Credential, con.Proxy, true, false, con.UploadDivideSize, con.LastCookie, cacheCtl, con, (lockInfo != null && lockInfo.IsLocked && lockInfo.ServerLock && lockInfo.LockDiscovery != null && lockInfo.ProcessID == info.ProcessId ? lockInfo.LockDiscovery : null), fileCreatedTime, fileModifiedTime, logger);
                                upload.EncryptKey = con.EncryptKey;
                                upload.Lang = TelbevioDiskForm.Lang;
                                Thread uploadThread = new Thread(new ThreadStart(upload.Run));
                                uploadThread.Name = "Upload";
                                upload.Thread = uploadThread;
                                uploadThread.Start();
                                // The counter measures progress against the local file's length,
                                // read from disk after the flush.
                                ProgressCounter pc = new ProgressCounter();
                                long fileSize = new FileInfo(context.LocalPath).Length;
                                pc.SetTotalBytes(fileSize);
                                Progress pp = null;
                                TelbevioDiskForm.ChangeNotifyStatus(NotifyStatus.Write);
                                int loopCount = 0;
                                int zeroCount = 0;
                                long preSent = 0;
                                long last = DateTime.Now.Ticks;
                                // Polls every 50 ms while pumping Windows messages so the progress
                                // window can repaint. zeroCount counts polls with no new bytes
                                // sent: more than 20 * 60 = 1200 polls, at least 60 seconds
                                // without progress, aborts the upload and records a
                                // ConnectionTimeOutException. On the 24th poll, about 1.2 seconds
                                // in, a progress window opens if less than 20 percent has been
                                // sent.
                                while (upload.Thread.IsAlive)
                                {
                                    Thread.Sleep(50);
                                    System.Windows.Forms.Application.DoEvents();
                                    if (preSent == upload.SentByte)
                                    {
                                        ++zeroCount;
                                    }
                                    else
                                    {
                                        zeroCount = 0;
                                    }
                                    preSent = upload.SentByte;

                                    pc.Update(upload.SentByte);
                                    loopCount++;
                                    if (zeroCount > 20 * 60)
                                    {
                                        logger.Error("CleanupFile Upload Timeout @" + info.InfoId + "/" + davFilename);
                                        try
                                        {
                                            upload.Abort();
                                            upload.Thread.Join(1000);
                                        }
                                        catch (Exception e)
                                        {
                                            logger.Error(e, e);
                                        }
                                        // After an abort the earlier error list is replaced by a
                                        // single timeout entry, so the message below reports only
                                        // the timeout.
                                        if (upload.Errors != null) upload.Errors.Clear();
                                        else upload.Errors = new ArrayList();
                                        upload.Errors.Add(new UploadExceptionContainer(context.LocalPath, davFilename, new ConnectionTimeOutException()));
                                        break;
                                    }
                                    if (pp == null && loopCount == 24 * 1 && !pc.Is20PercentProgressed())
                                    {
                                        pp = new Progress(false);
                                        pp.SetUploadThread(upload);
                                        pp.SetProgressBar(fileSize);
                                        pp.Show();
                                    }

                                    // Every 240 seconds (240 * 1000 * 10000 ticks of 100 ns) the
                                    // Dokan timeout is extended to 5 minutes plus 10 seconds,
                                    // 310000 ms, which is longer than the interval between
                                    // extensions.
                                    if (DateTime.Now.Ticks - last > 240 * 1000 * 10000L) // not to timeout by Dokan 
                                    {
                                        last = DateTime.Now.Ticks;
                                        logger.Debug("CleanupFile Upload ResetTimeout@" + info.InfoId);
                                        Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000 + 10 * 1000, info);
                                    }
                                }
                                if (pp != null)
                                {
                                    pp.Close();
                                    pp.Dispose();
                                    pp = null;
                                }

                                // No errors means the file is on the server, and the remaining
                                // attempts are skipped.
                                if (upload.Errors == null)
                                {
                                    break;
                                }
                            }
                            finally
                            {
                                serverFolderCtl.Exit(GetParentPath(davFilename), true, info.InfoId, 2);
                            }
                        }

                        TelbevioDiskForm.ChangeNotifyStatus(NotifyStatus.Normal);

                        // upload holds the last attempt; errors still present here mean every
                        // attempt failed.
                        if (upload.Errors != null)
                        {
                            StringBuilder message = new StringBuilder();
                            bool refusal = false;
                            bool viruscheck = false;
                            string errorPath = null;
                            string virusCheckMessage = null;
                            // Builds one line per failed item, then replaces the whole text in two
                            // cases. A VirusFoundException shows the server's message, or a
                            // generic one if that is empty. HTTP 423 shows a message about a
                            // locked file. When both occur, the virus message is used.
                            foreach (UploadExceptionContainer container in upload.Errors)
                            {
                                if (container.Exception is ElriBex.Telbevio.Connection.Exceptions.VirusFoundException)
                                {
                                    viruscheck = true;
                                    errorPath = container.DstPath;
                                    virusCheckMessage = container.Exception.Message;
                                }
                                else if (container.Exception is ElriBex.Telbevio.Connection.Exceptions.WebDAVMethodException && ((ElriBex.Telbevio.Connection.Exceptions.WebDAVMethodException)container.Exception).StatusCode == (HttpStatusCode)423)
                                {
                                    refusal = true;
                                    errorPath = container.DstPath;
                                }
                                message.Append(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 24), Path.GetFileName(container.DstPath)));
                                message.Append(container.Exception.Message);
                                message.Append("\r\n");

                                logger.Error("CleanupFile Error@" + info.InfoId + "/" + container.Exception.Message);
                            }
                            message.Append(ResourceMessage.GetMessage(typeof(TelbevioDisk), 25));
                            if (viruscheck)
                            {
                                message = new StringBuilder();
                                if (string.IsNullOrEmpty(virusCheckMessage))
                                {
                                    message.Append(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 27), Path.GetFileName(errorPath)));
                                    message.Append(ResourceMessage.GetMessage(typeof(TelbevioDisk), 26));
                                }
                                else
                                {
                                    message.Append(virusCheckMessage);
                                }
                            }
                            else if (refusal)
                            {
                                message = new StringBuilder();
                                message.Append(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 27), Path.GetFileName(errorPath)));
                                message.Append(ResourceMessage.GetMessage(typeof(TelbevioDisk), 25));
                            }
                            // The local copy is saved to the desktop under the file's name. On a
                            // name clash "(1)", "(2)" and so on are added before the extension,
                            // for example report.xlsx then report(1).xlsx. The copy is skipped
                            // once the counter reaches 10000.
                            string d = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                            string destPath = d + "\\" + Path.GetFileName(davFilename);
                            int g = 1;
                            while (File.Exists(destPath))
                            {
                                destPath = d + "\\" + Path.GetFileNameWithoutExtension(davFilename) + "(" + g + ")" + Path.GetExtension(davFilename);
                                ++g;
                                if (g > 10000) break;
                            }
                            if (g < 10000)
                            {
                                System.IO.File.Copy(context.LocalPath, destPath);
                            }

                            TelbevioDiskForm.ShowToolTip(message.ToString(), ResourceMessage.GetMessage(typeof(TelbevioDisk), 29), ToolTipIcon.Error, logger);
                        }
                        else
                        {
                            // The MD5 computed during the upload becomes the file's identity for
                            // later cached reads, replacing size plus modification time.
                            context.MD5 = upload.CalculatedMD5;
                            context.ExistsOnServer = true;
                        }
                    }
                }

                // An attribute change on a handle that is not being deleted. The attributes are
                // sent as two properties: the numeric value and a 0/1 read-only flag. For example
                // ReadOnly|Hidden goes out as "3" and "1". A file not yet on the server passes the
                // change to the content updater instead.
                if (context.AttributeUpdated && !context.DeleteOnClose)
                {
                    if (context.ExistsOnServer)
                    {
                        logger.Info("CleanupFile Set Attributes@" + info.InfoId + "/Attriubtes:" + attr);
                        for (int i = 0; i < 3; ++i)
                        {
                            HttpWebResponse httpWebResponse = null;
                            System.IO.Stream st = null;
                            try
                            {
                                System.Collections.Specialized.NameValueCollection lockHeader = null;
                                LockDiscovery lockDisc = context.LockDiscovery;
                                // The lock token comes from the context first and from lockCtl's
                                // record as a fallback. lockCtl itself is locked while that record
                                // is read.
                                if (lockDisc == null || string.IsNullOrEmpty(lockDisc.LockToken))
                                {
                                    lock (lockCtl)
                                    {
                                        LockInfo lockInfo = lockCtl.GetLockInfo(davFilename);
                                        if (lockInfo != null)
                                        {
                                            lockDisc = lockInfo.LockDiscovery;
                                        }
                                    }
                                }
                                if (lockDisc != null && !String.IsNullOrEmpty(lockDisc.LockToken))
                                {
                                    lockHeader = new System.Collections.Specialized.NameValueCollection();
                                    // The If header names the URL-encoded path and the token, in
                                    // the form <path> (<token>), so the update is made under the
                                    // lock held on that path.
                                    lockHeader.Add("If", "<" + WebDAVConnection.URLEncode(davFilename) + "> (<" + lockDisc.LockToken + ">)");
                                    logger.Debug("Local LockToken: " + lockDisc.LockToken);
                                }
                                System.Collections.Specialized.NameValueCollection propValuesAttr = new System.Collections.Specialized.NameValueCollection();
                                propValuesAttr.Add("telbeviodisk-attributes", ((int)attr).ToString());
                                propValuesAttr.Add("telbeviodisk-readonly", ((attr & FileAttributes.ReadOnly) != 0) ? "1" : "0");

                                // The two attribute properties are sent in the client's own
                                // property namespace, and the lock header is attached when a token
                                // was found.
                                httpWebResponse = con.PutPropertys(davFilename, propValuesAttr, "http://www.vendor.example/telbevio/", lockHeader);
                                st = httpWebResponse.GetResponseStream();
                                int ch = 0;
                                StringBuilder stReadBuffer = new StringBuilder();
                                while ((ch = st.ReadByte()) != -1)
                                {
                                    stReadBuffer.Append((char)ch);
                                }
                                break;
                            }
                            catch (UnauthorizedException)
                            {
                                logger.Warn("CleanupFile Set Attribute UnauthorizedException:" + filename);
                                continue;
                            }
                            catch (ConnectFailureException)
                            {
                                logger.Warn("CleanupFile Set Attribute ConnectFailureException:" + filename);
                                continue;
                            }
                            catch (KeepAliveFailureException)
                            {
                                logger.Warn("CleanupFile Set Attribute KeepAliveFailureException:" + filename);
                                continue;
                            }
                            catch (InternalServerErrorException)
                            {
                                logger.Warn("CleanupFile Set Attribute Internal Server Error:" + filename);
                                continue;
                            }
                            catch (Exception e)
                            {
                                logger.Error("CleanupFile Set Attribute Error:" + filename);
                                logger.Error(e, e);
                                break;
                            }
                            finally
                            {
                                // Close failures on the stream or the response are swallowed, so a
                                // failing close cannot skip the remaining attempts.
                                if (st != null)
                                {
                                    try
                                    {
                                        st.Close();
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                                if (httpWebResponse != null)
                                {
                                    try
                                    {
                                        httpWebResponse.Close();
                                    }
                                    catch (Exception)
                                    {

                                    }
                                }
                            }
                        }
                    }
                    else
                    {
                        logger.Info("CleanupFile SetContentUpdaterAttributeUpdated@" + info.InfoId + "/Attriubtes:" + attr);
                        context.SetContentUpdaterAttributeUpdated();
                    }

                    // The cached resource takes the new attributes, so a later open shows them
                    // without a request.
                    WebDAVResourceCache cache = null;
                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        cache = cacheCtl.MetaData[davFilename];
                        if (cache != null && cache.Resource != null)
                        {
                            cache.Resource.Attributes = attr;
                            logger.Debug("CleanupFile Set to Cache@" + info.InfoId + "/Attriubtes:" + attr);
                        }
                    }
                }

                // Only the last handle, with OpenedCount of 1 or less, deletes on the server, and
                // only if the file exists there. DeleteFileSub marks it as gone in the cache.
                if (context.DeleteOnClose && context.SharedObject.OpenedCount <= 1)
                {
                    if (context.ExistsOnServer)
                    {
                        DeleteFileSub(davFilename, context, filename, info);
                    }
                }
                logger.Info("CleanupFile End@" + info.InfoId);
                return 0;
            }
            catch (Exception e)
            {
                logger.Error("CleanupFile Error@" + info.InfoId);
                logger.Error(e, e);
                return -1;
            }
            finally
            {
                // Cache fix-ups run even after an exception. The upload path adds the name to its
                // parent's child list and drops the entry so the next lookup reads fresh server
                // metadata. A delete removes the name from the parent and drops the entry, and
                // ClearCacheOnClose only drops the entry. When both of the first two apply, the
                // add followed by the remove leaves the name out of the parent.
                if (davFilename != null)
                {
                    if (updateCache)
                    {
                        lock (cacheCtl.MetaData.SyncRoot)
                        {
                            cacheCtl.MetaData.AddChild(GetParentPath(davFilename), davFilename);
                            cacheCtl.MetaData.Remove(davFilename);
                        }
                    }
                    if (deleteCache)
                    {
                        lock (cacheCtl.MetaData.SyncRoot)
                        {
                            cacheCtl.MetaData.RemoveChild(GetParentPath(davFilename), davFilename);
                            cacheCtl.MetaData.Remove(davFilename);
                        }
                    }
                    if (clearCache)
                    {
                        lock (cacheCtl.MetaData.SyncRoot)
                        {
                            cacheCtl.MetaData.Remove(davFilename);
                        }
                    }
                    // Exit is called only when davFilename was set, which is exactly when the
                    // matching Enter could have run.
                    operateCtl.Exit(davFilename, false, info.InfoId, 102);
                }
            }
        }

        /// <summary>
        /// Releases a handle. The last handle sharing the object (OpenedCount 1 or less) closes the
        /// stream and, for files, unregisters the path from writeFileCtl, so later opens stop
        /// sharing this SharedObject. Virtual-store handles also write changed times back to the
        /// local file or folder. Server work happened earlier, in CleanupFile.
        /// </summary>
        public int CloseFile(string filename, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            if (info.Context is TelbevioContext)
            {
                context = info.Context as TelbevioContext;
            }
            else
            {
                if (info.Context == null)
                {
                    logger.Error("CloseFile Unknown Object:" + filename + " type=null.");
                }
                else
                {
                    logger.Error("CloseFile Unknown Object:" + filename + " type=" + info.Context);
                }
                return 0;
            }

            // A context without a SharedObject has no stream or registration to release.
            if (context.SharedObject == null) return 0;

            logger.Info("CloseFile @" + info.InfoId + "/" + context.SharedObject.OpenedCount);

            string davFilename = null;

            bool freeLastWrite = false;

            try
            {
                davFilename = FileNameToDAVFullPath(filename);

                operateCtl.Enter(davFilename, info.InfoId);

                // Decided before any other work, so the finally unregisters the path even if
                // disposal throws.
                if (context.SharedObject.OpenedCount <= 1 && !context.IsDirectory)
                {
                    freeLastWrite = true;
                }

                // Virtual-store handles close their local stream only when they are the last
                // handle and then apply pending times to the local item. The virtual path is
                // checked first as a folder, and anything that is not a folder is treated as a
                // file.
                if (context.Virtual)
                {
                    lock (context.StreamLock)
                    {
                        if (context.FileStream != null && context.SharedObject.OpenedCount <= 1)
                        {
                            logger.Debug("FileStream Close@" + info.InfoId + "@" + context.FileStream.GetHashCode());
                            context.CloseStream();
                        }
                    }
                    if (context.TimeUpdated)
                    {
                        if (Directory.Exists(virtualStoreCtl.GetVirtualPath(filename)))
                        {
                            DirectoryInfo dirInfo = new DirectoryInfo(virtualStoreCtl.GetVirtualPath(filename));
                            if (context.ModifiedTime != DateTime.MinValue)
                            {
                                dirInfo.LastWriteTime = context.ModifiedTime;
                            }
                            if (context.CreatedTime != DateTime.MinValue)
                            {
                                dirInfo.CreationTime = context.CreatedTime;
                            }
                        }
                        else
                        {
                            FileInfo fileInfo = new FileInfo(virtualStoreCtl.GetVirtualPath(filename));
                            if (context.ModifiedTime != DateTime.MinValue)
                            {
                                fileInfo.LastWriteTime = context.ModifiedTime;
                            }
                            if (context.CreatedTime != DateTime.MinValue)
                            {
                                fileInfo.CreationTime = context.CreatedTime;
                            }
                        }
                    }
                    context.Dispose();
                    return 0;
                }
                lock (context.StreamLock)
                {
                    // Only the last handle disposes the shared stream. Disposal is tried up to
                    // three times, one second apart, and a failure after that is only logged.
                    if (context.FileStream != null && context.SharedObject.OpenedCount <= 1)
                    {
                        for (int i = 0; i < 3; ++i)
                        {
                            try
                            {
                                context.DisposeStream();
                                logger.Debug("CloseFile DisposeStream@" + info.InfoId + "/Size:" + context.FileSize);
                                break;
                            }
                            catch (Exception e)
                            {
                                logger.Warn("CloseFile DisposeStream Failed@" + info.InfoId + ":" + e.Message);
                                Thread.Sleep(1000);
                            }
                        }
                    }
                }

                context.Dispose();
            }
            catch (Exception e)
            {
                logger.Error("CloseFile Error@" + info.InfoId);
                logger.Error(e, e);
                return -1;
            }
            finally
            {
                if (davFilename != null)
                {
                    // Unregistering the last handle means the next open of this path looks up
                    // metadata from the cache or the server again.
                    if (freeLastWrite) writeFileCtl.Unregister(davFilename, info.InfoId);

                    operateCtl.Exit(davFilename, true, info.InfoId, 103);
                }
            }
            return 0;
        }

        /// <summary>
        /// Serves a read from the context's local stream when it is active, as for a file being
        /// written or one in the virtual store. Otherwise it reads from cacheCtl's content cache,
        /// identifying the server version by MD5 when known or by size plus modification time.
        /// Access must be exactly Read or ReadWrite, or the read is refused with access denied.
        /// </summary>
        public int ReadFile(string filename, byte[] buffer, ref uint readBytes, long offset, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = info.Context as TelbevioContext;
            if (context != null)
            {
                try
                {
                    if ((FileAccess)context.Access != FileAccess.ReadWrite && (FileAccess)context.Access != FileAccess.Read)
                    {
                        logger.Error("ReadFile Not Have Read Access. " + filename + "/" + context.Access);
                        return -5;
                    }
                    string davFilename = FileNameToDAVFullPath(filename);

                    bool notCached = false;

                    // The stream branch runs under StreamLock, so a write or resize on the same
                    // context cannot move the position in between.
                    lock (context.StreamLock)
                    {
                        if (context.StreamActive)
                        {
                            int r = 0;
                            int readed = 0;
                            // The seek is clamped to the stream length, and left = length -
                            // offset, so an offset at or past the end reads 0 bytes. For example
                            // length 100, offset 60 and a 4096-byte buffer give left = 40: one
                            // Read returns 40 and readBytes is 40.
                            context.FileStream.Seek(Math.Min(offset, context.FileStream.Length), SeekOrigin.Begin);
                            long left = context.FileStream.Length - offset;
                            while (left > 0)
                            {
                                r = context.FileStream.Read(buffer, readed, buffer.Length - readed);
                                left -= r;
                                readed += r;
                                if (readed >= buffer.Length)
                                {
                                    break;
                                }
                            }

                            readBytes = (uint)readed;

                            notCached = true;//ここだけtrue ダウンロードキャッシュ残りサイズが不足する場合小さすぎるファイルは複数回ダウンロードがいきなり発生し、Open開いたままアプリが動かなくなる。
                        }
                    }
                    if (!notCached)
                    {
                        // The cache key for the content: MD5 once an upload has set it, otherwise
                        // size plus modification time, so a changed file on the server is not
                        // served from an older copy.
                        FileIdentifier id = FileIdentifier.Empty;
                        if (String.IsNullOrEmpty(context.MD5))
                        {
                            id.Size = context.FileSize;
                            id.ModifiedTime = context.ModifiedTime;
                        }
                        else
                        {
                            id.MD5 = context.MD5;
                        }
                        // Content reads may download from the server, so Dokan gets 5 minutes
                        // before this request times out.
                        Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);
                        readBytes = cacheCtl.Read(davFilename, buffer, offset, context.FileSize, id);
                    }
                    logger.Info("ReadFile" + (notCached ? "(Stream)" : "(Cache)") + "@" + info.InfoId + "/P" + info.ProcessId + "/" + filename + " Offset=" + offset + "/Request = " + buffer.Length + "/ReadSize = " + readBytes);
                    return 0;
                }
                catch (Exception e)
                {
                    logger.Error("ReadFile@" + info.InfoId + " Error", e);
                    return -1;
                }
            }
            else
            {
                logger.Error("ReadFile context is null.");
                return -1;
            }
        }

        /// <summary>
        /// Copies the current server content into the context's local stream before the first
        /// partial change, so later writes and resizes work on a full copy. It reads FileSize bytes
        /// through cacheCtl in 64 KB chunks, and a zero-byte read throws IOException. For a
        /// 150000-byte file with full chunks the reads are 65536, 65536 and 18928 bytes.
        /// </summary>
        protected void WriteToTempFile(string filename, string path, TelbevioContext context, Dokan.DokanFileInfo info, ulong infoid)
        {
            logger.Info("WriteToTempFile: Creting Temp File. " + path);

            Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);

            long size = context.FileSize;
            long position = 0;

            logger.Info("WriteToTempFile: @" + info.InfoId + "/Size:" + size);

            byte[] temp = new byte[64 * 1024];
            // The stream is rewound and filled from offset 0 under StreamLock, so the caller's
            // write lands on the complete copy.
            lock (context.StreamLock)
            {
                context.FileStream.Seek(0, SeekOrigin.Begin);

                FileIdentifier id = FileIdentifier.Empty;

                if (String.IsNullOrEmpty(context.MD5))
                {
                    id.Size = context.FileSize;
                    id.ModifiedTime = context.ModifiedTime;
                }
                else
                {
                    id.MD5 = context.MD5;
                }

                long last = DateTime.Now.Ticks;
                while (size > 0)
                {
                    uint readed = cacheCtl.Read(path, temp, position, context.FileSize, id);
                    if (readed == 0)
                    {
                        logger.Error("WriteToTempFile: It Failed to Read. File:" + path + " Size:" + context.FileSize + " Pos:" + position);
                        throw new IOException("WriteToTempFile: It Failed to Read. File:" + path + " Size:" + context.FileSize + " Pos:" + position);
                    }
                    context.FileStream.Write(temp, 0, (int)readed);
                    size -= readed;
                    position += readed;

                    // Every 240 seconds of copying, the Dokan timeout is extended again to 5
                    // minutes.
                    if (DateTime.Now.Ticks - last > 240 * 1000 * 10000L) // not to timeout by Dokan 
                    {
                        last = DateTime.Now.Ticks;
                        logger.Debug("WriteToTempFile Upload ResetTimeout@" + info.InfoId);
                        Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);
                    }
                }
                context.FileStream.Flush();
            }
            // Marked changed so that CleanupFile uploads the file even if the caller's own change
            // turns out to be empty.
            context.ContentsUpdated = true;
        }

        /// <summary>
        /// Writes the whole buffer at offset into the local stream. The first write on a handle
        /// whose stream is not yet active pulls the existing content through WriteToTempFile.
        /// writtenBytes is the stream position after the write minus the offset, which equals
        /// buffer.Length after a successful write. The server sees the data only when CleanupFile
        /// uploads it.
        /// </summary>
        public int WriteFile(string filename, byte[] buffer, ref uint writtenBytes, long offset, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = info.Context as TelbevioContext;
            if (context != null)
            {
                try
                {
                    // WriteMode is set only by the CreateFile write paths and the virtual store,
                    // so a handle opened for reading cannot write.
                    if (!context.WriteMode)
                    {
                        logger.Error("WriteFile: Not Opened as Write Mode. @" + info.InfoId + "/" + filename + " " + context.Access);
                        return -5;
                    }
                    lock (context.StreamLock)
                    {
                        if (context.FileStream == null)
                        {
                            logger.Error("WriteFile: FileStream is Null. @" + info.InfoId + "/" + filename);
                            return -5;
                        }
                        string davFilename = FileNameToDAVFullPath(filename);

                        if (!context.StreamActive)
                        {
                            WriteToTempFile(filename, davFilename, context, info, info.InfoId);
                        }

                        // Writing past the end extends the stream: offset 200 into a 100-byte
                        // stream leaves bytes 100 to 199 as filler and the new data after them.
                        context.FileStream.Seek(offset, SeekOrigin.Begin);
                        context.FileStream.Write(buffer, 0, buffer.Length);
                        writtenBytes = (uint)(context.FileStream.Position - offset);
                    }

                    context.ContentsUpdated = true;

                    logger.Info("WriteFile@" + info.InfoId + "/P" + info.ProcessId + "/" + filename + " Offset=" + offset + "/Request = " + buffer.Length + "/WriteSize = " + writtenBytes);

                    return 0;
                }
                catch (Exception e)
                {
                    logger.Error("WriteFile Error@" + info.InfoId + "/" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }
            else
            {
                logger.Error("WriteFile context is null.");
                return -1;
            }
        }

        /// <summary>
        /// Lists path on the server and merges the result into files and addedfiles. Open files not
        /// yet uploaded come first and are marked Virtual, so a server entry with the same name is
        /// neither added twice nor cached over them. Every server child then gets a fresh cache
        /// entry, unless a write was registered for it during the listing, and is added to
        /// cache.Children; the filled cache is stored under path. Transient errors retry up to
        /// three times, while 404 and 403 return early without storing the listing. The result is
        /// always true.
        /// </summary>
        protected bool FindFilesSub(string path, ref WebDAVResourceCache cache, ArrayList files, Dictionary<string, FileType> addedfiles, Dokan.DokanFileInfo info, ulong infoId)
        {
            logger.Info("GetFileList @" + infoId + "/" + path);
            for (int i = 0; i < 3; ++i)
            {
                // writeFileCtl fills this dictionary between StartRecord and the EndRecord in the
                // finally. A server child found in it keeps its current cache entry instead of the
                // just-listed metadata.
                Dictionary<string, WriteFileInfo> writefileinfos = new Dictionary<string, WriteFileInfo>();
                try
                {
                    if (info != null)
                    {
                        Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);
                    }
                    writeFileCtl.StartRecordUpdatedWriteFileInfo(writefileinfos);

                    WebDAVResource[] davFolders;
                    bool serverFolderReadOnly;
                    try
                    {
                        serverFolderCtl.Enter(path, infoId);
                        // The listing also reports whether the folder is read-only on the server;
                        // each child takes that flag so CreateFile can refuse writes without
                        // another request.
                        davFolders = WebDAVResource.CreateFromHash(con.GetFileList(path, setting.ServerRoot, out serverFolderReadOnly), setting.ServerRoot, con.PublicHost, logger);

                    }
                    finally
                    {
                        serverFolderCtl.Exit(path, true, infoId, 3);
                    }
                    // Open-file entries are added before the server children so they take
                    // precedence for duplicate names.
                    AddChildrenFromWriteFileInfo(path, files, addedfiles);
                    foreach (WebDAVResource dav in davFolders)
                    {
                        try
                        {
                            operateCtl.Enter(dav.FullPath, infoId);

                            dav.ServerFolderReadOnly = serverFolderReadOnly;
                            FileType type = FileType.Real;
                            Dokan.FileInformation fileInfo = null;
                            // A child whose path cannot be turned into file information raises
                            // ArgumentException; it is skipped, and the finally still releases its
                            // operateCtl hold.
                            try
                            {
                                fileInfo = dav.FileInformation;
                            }
                            catch (ArgumentException)
                            {
                                logger.Warn("GetFileList Invalid Child Path@" + infoId + "/" + path + " Child Path=[" + dav.FullPath + "]");
                                continue;
                            }
                            // Names already present, including open files added above, keep their
                            // first entry; a new server name is recorded as Real.
                            if (!addedfiles.TryGetValue(fileInfo.FileName, out type))
                            {
                                files.Add(fileInfo);
                                addedfiles[fileInfo.FileName] = FileType.Real;
                            }
                            if (type != FileType.Virtual)
                            {
                                bool inWriteFileInfoList = false;
                                lock (writeFileCtl.SyncRoot)
                                {
                                    inWriteFileInfoList = writefileinfos.ContainsKey(dav.FullPath);
                                }
                                if (!inWriteFileInfoList)
                                {
                                    lock (cacheCtl.MetaData.SyncRoot)
                                    {
                                        cacheCtl.MetaData[dav.FullPath] = new WebDAVResourceCache(true, dav);
                                    }
                                }
                            }

                            // The child list may be read by FindFilesFromCache on other threads,
                            // so it is locked while it grows.
                            lock (cache.Children)
                            {
                                cache.Children.Add(dav.FullPath);
                            }
                        }
                        finally
                        {
                            operateCtl.Exit(dav.FullPath, true, infoId, 108);
                        }
                    }
                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        cacheCtl.MetaData[path] = cache;
                    }
                    // Only a successful listing resets the consecutive-failure counter.
                    connectionErrorCount = 0;
                    break;
                }
                catch (UnauthorizedException)
                {
                    logger.Warn("GetFileList UnauthorizedException@" + infoId + "/" + path);
                    if (i < 2)
                    {
                        continue;
                    }
                    // After three failed attempts the partial listing is cleared rather than shown
                    // incomplete, and a tooltip names the drive.
                    files.Clear();
                    TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                    break;
                }
                catch (ConnectFailureException)
                {
                    logger.Warn("GetFileList ConnectFailureException@" + infoId + "/" + path);
                    if (i < 2)
                    {
                        continue;
                    }
                    files.Clear();
                    // Same escalation as in CreateFile: the first failure shows a tooltip, and a
                    // second before any success raises ConnectionError.
                    ++connectionErrorCount;
                    if (connectionErrorCount > 1)
                    {
                        if (ConnectionError != null)
                        {
                            ConnectionError.Invoke(this, new EventArgs());
                        }
                        break;
                    }
                    TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                    break;
                }
                catch (KeepAliveFailureException)
                {
                    logger.Warn("GetFileList KeepAliveFailureException@" + infoId + "/" + path);
                    if (i < 2)
                    {
                        continue;
                    }
                    files.Clear();
                    TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                    break;
                }
                catch (InternalServerErrorException)
                {
                    logger.Warn("GetFileList Internal Server Error@" + infoId + "/" + path);
                    if (i < 2)
                    {
                        continue;
                    }
                    files.Clear();
                    TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 11), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                    break;
                }
                catch (WebDAVException e)
                {
                    if (e.InnerException != null && e.InnerException is WebException)
                    {
                        WebException w = (WebException)e.InnerException;
                        if (w.Status == WebExceptionStatus.ProtocolError)
                        {
                            // A missing or forbidden folder ends the listing with whatever was
                            // collected; the cache entry for path is not stored.
                            if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.NotFound)
                            {
                                return true;
                            }
                            else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Forbidden)
                            {
                                return true;
                            }
                            else
                            {
                                logger.Error(w, w);
                            }
                        }
                        else
                        {
                            logger.Error(w, w);
                        }
                    }
                    else
                    {
                        logger.Error(e, e);
                    }
                    break;
                }
                catch (Exception e)
                {
                    logger.Error("FindFiles Get Child Data Error:" + path);
                    logger.Error(e, e);
                    break;
                }
                finally
                {
                    writeFileCtl.EndRecordUpdatedWriteFileInfo(writefileinfos);
                }
            }
            return true;
        }

        /// <summary>
        /// Rebuilds a listing from a cached directory's child list. Children with cached metadata
        /// are added directly. A child whose entry was dropped, for example by CleanupFile after an
        /// upload, is fetched from the server on its own, and its entry is restored unless the file
        /// is open in writeFileCtl. Names already in addedfiles are skipped, so open files added
        /// first keep their local size and times.
        /// </summary>
        protected bool FindFilesFromCache(string path, ref WebDAVResourceCache cache, ArrayList files, Dictionary<string, FileType> addedfiles, ulong infoId)
        {
            logger.Info("GetFileList cache hit!! @" + infoId + "/" + path);
            string[] children = null;
            // A snapshot of the child list is taken under its lock, and the server requests below
            // run on that copy without holding the lock.
            lock (cache.Children)
            {
                children = new string[cache.Children.Count];
                cache.Children.CopyTo(children);
            }
            foreach (string childPath in children)
            {
                try
                {
                    operateCtl.Enter(childPath, infoId);
                    WebDAVResourceCache childcache = null;
                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        childcache = cacheCtl.MetaData[childPath];
                    }
                    // An entry that is missing or has no server resource needs one request. Up to
                    // three attempts are made, and a final failure clears the listing the same way
                    // FindFilesSub does.
                    if (childcache == null || childcache.Resource == null)
                    {
                        for (int i = 0; i < 3; ++i)
                        {
                            try
                            {
                                FileType type = FileType.Real;
                                string childName = Path.GetFileName(childPath);
                                // The server is asked only for names not yet added, so a child
                                // that is already listed as an open file is not fetched.
                                if (!addedfiles.TryGetValue(childName, out type))
                                {
                                    childcache = new WebDAVResourceCache(true);
                                    childcache.Resource = WebDAVResource.CreateWebDAVItem(con, setting.ServerRoot, childPath, logger);
                                    files.Add(childcache.Resource.FileInformation);
                                    addedfiles[childName] = FileType.Real;
                                }
                                if (type != FileType.Virtual)
                                {
                                    if (childcache != null)
                                    {
                                        lock (cacheCtl.MetaData.SyncRoot)
                                        {
                                            // The restored entry is stored only when no open
                                            // handle is registered for the path, so server
                                            // metadata does not replace the state of a file being
                                            // written.
                                            if (writeFileCtl.Get(childPath) == null)
                                            {
                                                cacheCtl.MetaData[childPath] = childcache;
                                            }
                                        }
                                    }
                                }
                                connectionErrorCount = 0;
                                break;
                            }
                            catch (UnauthorizedException)
                            {
                                logger.Warn("FindFiles Get Child Data UnauthorizedException:" + childPath);
                                if (i < 2)
                                {
                                    continue;
                                }
                                files.Clear();
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                                break;
                            }
                            catch (ConnectFailureException)
                            {
                                logger.Warn("FindFiles Get Child Data ConnectFailureException:" + childPath);
                                if (i < 2)
                                {
                                    continue;
                                }
                                files.Clear();
                                ++connectionErrorCount;
                                if (connectionErrorCount > 1)
                                {
                                    if (ConnectionError != null)
                                    {
                                        ConnectionError.Invoke(this, new EventArgs());
                                    }
                                    break;
                                }
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                                break;
                            }
                            catch (KeepAliveFailureException)
                            {
                                logger.Warn("FindFiles Get Child Data KeepAliveFailureException:" + childPath);
                                if (i < 2)
                                {
                                    continue;
                                }
                                files.Clear();
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                                break;
                            }
                            catch (InternalServerErrorException)
                            {
                                logger.Warn("FindFiles Get Child Data Internal Server Error " + childPath);
                                if (i < 2)
                                {
                                    continue;
                                }
                                files.Clear();
                                TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 11), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                                break;
                            }
                            catch (WebDAVException e)
                            {
                                if (e.InnerException != null && e.InnerException is WebException)
                                {
                                    WebException w = (WebException)e.InnerException;
                                    if (w.Status == WebExceptionStatus.ProtocolError)
                                    {
                                        string refuse = ((HttpWebResponse)w.Response).Headers["X-NG-CHECK-WRITABLE"];
                                        bool readOnly = false;
                                        if (refuse != null && refuse == "false")
                                        {
                                            readOnly = true;
                                        }
                                        // A 404 records a non-existing entry for the child,
                                        // keeping any read-only flag, and a 403 records a
                                        // forbidden one. In both cases the child is left out of
                                        // files.
                                        if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.NotFound)
                                        {
                                            lock (cacheCtl.MetaData.SyncRoot)
                                            {
                                                childcache = new WebDAVResourceCache(false);
                                                childcache.Forbidden = readOnly;
                                                cacheCtl.MetaData[childPath] = childcache;
                                            }
                                            break;
                                        }
                                        else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Forbidden)
                                        {
                                            childcache = new WebDAVResourceCache(true);
                                            childcache.Forbidden = true;
                                            lock (cacheCtl.MetaData.SyncRoot)
                                            {
                                                cacheCtl.MetaData[childPath] = childcache;
                                            }
                                            break;
                                        }
                                        else
                                        {
                                            logger.Error(w, w);
                                        }
                                    }
                                    else
                                    {
                                        logger.Error(w, w);
                                    }
                                }
                                else
                                {
                                    logger.Error(e, e);
                                }
                                break;
                            }
                            catch (Exception e)
                            {
                                logger.Error("FindFiles Get Child Data Error:" + childPath);
                                logger.Error(e, e);
                                break;
                            }
                        }
                        // Goes to the next child once the fetch has succeeded or given up; the
                        // finally still releases the child's operateCtl hold.
                        continue;
                    }
                    else
                    {
                        // A child with cached metadata is added from the cache unless its name was
                        // already added.
                        FileType type = FileType.Real;
                        if (!addedfiles.TryGetValue(childcache.Resource.FileInformation.FileName, out type))
                        {
                            files.Add(childcache.Resource.FileInformation);
                            addedfiles[childcache.Resource.FileInformation.FileName] = FileType.Real;
                        }
                    }
                }
                finally
                {
                    operateCtl.Exit(childPath, true, infoId, 107);
                }
            }
            return true;
        }

        /// <summary>
        /// Adds every open file registered under path to the listing, using the size, times and
        /// attributes held by the write registry. Each name is marked Virtual, so later steps
        /// neither add it again nor replace its cache entry with server metadata. A name already
        /// present is skipped.
        /// </summary>
        protected void AddChildrenFromWriteFileInfo(string path, ArrayList files, Dictionary<string, FileType> addedfiles)
        {
            foreach (WriteFileInfo u in writeFileCtl.GetChildren(path))
            {
                FileType type = FileType.Real;
                string childName = Path.GetFileName(u.FileName);
                if (!addedfiles.TryGetValue(childName, out type))
                {
                    Dokan.FileInformation fileInfo = new Dokan.FileInformation();
                    fileInfo.FileName = childName;
                    fileInfo.Attributes = u.Attributes;
                    fileInfo.CreationTime = u.CreatedTime;
                    fileInfo.LastWriteTime = u.ModifiedTime;
                    fileInfo.LastAccessTime = u.ModifiedTime;
                    fileInfo.Length = u.Size;

                    files.Add(fileInfo);
                    addedfiles[childName] = FileType.Virtual;
                }
            }
        }

        /// <summary>
        /// Lists a directory for Dokan. Virtual-store entries are added for the root and for
        /// virtual directories, and a virtual directory returns straight after. Otherwise, under
        /// findFilesCtl, a cached child list is reused, with open files added first and cached
        /// children after, or else the server is queried. Listing the root registers the top-level
        /// names with virtualStoreCtl again, as Init did.
        /// </summary>
        public int FindFiles(string filename, System.Collections.ArrayList files, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn("FindFiles: Already Cleanuped. " + filename);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("FindFiles Error:" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }
            else
            {
                logger.Error("FindFiles Unknown Object:" + filename);
            }

            // addedfiles maps each listed name to Real or Virtual and is what stops duplicates
            // across the virtual store, open files and server children.
            Dictionary<string, FileType> addedfiles = new Dictionary<string, FileType>();

            if (context.Virtual || filename == "\\")
            {
                virtualStoreCtl.AddChildren(filename, files, addedfiles);
                if (context.Virtual)
                {
                    return 0;
                }
            }

            string davFilename = FileNameToDAVFullPath(filename);

            logger.Info("GetFileList Start @" + info.InfoId + "/P" + info.ProcessId + "/" + filename);

            // Gives Dokan 5 minutes for the listing, which may need server requests.
            Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);

            try
            {
                findFilesCtl.Enter(davFilename, info.InfoId);
                WebDAVResourceCache cache = null;

                bool cacheOk = false;
                // Under the lock, an entry with a child list is reused as it is. An existing entry
                // without one gets an empty list attached in place. A missing entry is created
                // here but stored only by FindFilesSub after a successful listing.
                lock (cacheCtl.MetaData.SyncRoot)
                {
                    cache = cacheCtl.MetaData[davFilename];
                    if (cache != null && cache.Children != null)
                    {
                        cacheOk = true;
                    }
                    else
                    {
                        if (cache == null)
                        {
                            cache = new WebDAVResourceCache(true);
                        }
                        cache.Children = new List<string>();
                    }
                }
                if (cacheOk)
                {
                    AddChildrenFromWriteFileInfo(davFilename, files, addedfiles);
                    FindFilesFromCache(davFilename, ref cache, files, addedfiles, info.InfoId);
                }
                else
                {
                    FindFilesSub(davFilename, ref cache, files, addedfiles, info, info.InfoId);
                }


                // Registering the root names after each root listing keeps the virtual store in
                // step with folders that appeared or vanished on the server.
                if (filename == "\\")
                {
                    virtualStoreCtl.RegisterTopFolders(addedfiles);
                }
                return 0;
            }
            catch (Exception e)
            {
                logger.Error("FindFiles Error:" + filename);
                logger.Error(e, e);
                return -1;
            }
            finally
            {
                findFilesCtl.Exit(davFilename, true, info.InfoId, 301);
            }
        }

        /// <summary>
        /// Reports a handle's metadata from its context, not from the server. The root is a
        /// directory stamped with the current time. Unset times (MinValue) are also shown as the
        /// current time, and the directory flag is copied back to Dokan.
        /// </summary>
        public int GetFileInformation(string filename, Dokan.FileInformation fileinfo, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn("GetFileInformation: Already Cleanuped. " + filename);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("GetFileInformation Error:" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }
            else
            {
                logger.Error("GetFileInformation Unknown Object:" + filename);
                return -1;
            }

            if (filename == "\\")
            {
                fileinfo.FileName = @"\";
                fileinfo.Length = 0;
                fileinfo.Attributes = FileAttributes.Directory;
                fileinfo.LastAccessTime = DateTime.Now;
                fileinfo.LastWriteTime = DateTime.Now;
                fileinfo.CreationTime = DateTime.Now;
                return 0;
            }

            // A trailing backslash is trimmed, because Path.GetFileName returns an empty string
            // for "a\b\".
            if (filename.EndsWith(@"\"))
            {
                filename = filename.Substring(0, filename.Length - 1);
            }

            fileinfo.FileName = Path.GetFileName(filename);
            fileinfo.Attributes = context.Attributes;

            // An entry with a public address gets one of two extra attribute bits, 0x2000000 when
            // IsWebDelivery is set and 0x1000000 otherwise.
            if (context.SharedObject != null && !String.IsNullOrEmpty(context.SharedObject.PublicAddress))
            {
                if (context.SharedObject.IsWebDelivery)
                {
                    fileinfo.Attributes |= (FileAttributes)0x2000000;
                }
                else
                {
                    fileinfo.Attributes |= (FileAttributes)0x1000000;
                }
            }
            fileinfo.LastAccessTime = context.ModifiedTime;
            fileinfo.LastWriteTime = context.ModifiedTime;
            fileinfo.CreationTime = context.CreatedTime;
            fileinfo.Length = context.FileSize;
            if (fileinfo.LastAccessTime == DateTime.MinValue)
            {
                fileinfo.LastAccessTime = DateTime.Now;
            }
            if (fileinfo.LastWriteTime == DateTime.MinValue)
            {
                fileinfo.LastWriteTime = DateTime.Now;
            }
            if (fileinfo.CreationTime == DateTime.MinValue)
            {
                fileinfo.CreationTime = DateTime.Now;
            }
            info.IsDirectory = context.IsDirectory;

            logger.Info("GetFileInformation@" + info.InfoId + "/ModifiedTime:" + fileinfo.LastWriteTime + "/CreationTime:" + fileinfo.CreationTime + "/Length:" + fileinfo.Length + "/FileName:" + fileinfo.FileName + "/Att:" + fileinfo.Attributes + "(" + (uint)fileinfo.Attributes + ")");

            // The 64-bit FILETIME is split into high and low 32-bit halves only to be logged as
            // two groups of 8 hex digits.
            System.Runtime.InteropServices.ComTypes.FILETIME ft = new System.Runtime.InteropServices.ComTypes.FILETIME();
            ft.dwHighDateTime = (Int32)(fileinfo.LastWriteTime.ToFileTime() >> 32);
            ft.dwLowDateTime = (Int32)(fileinfo.LastWriteTime.ToFileTime() & 0xFFFFFFFF);

            logger.Info("GetFileInformation@" + ft.dwHighDateTime.ToString("X8") + "-" + ft.dwLowDateTime.ToString("X8"));

            return 0;
        }

        /// <summary>
        /// Answers from a DiskSpaceCache stored under DISK_FREE_SPACE when one exists. Otherwise it
        /// queries the server quota of the mount folder, and for a root mount the primary, or else
        /// the user, subfolder. The reply is split on '/', and with more than two parts the first
        /// two are parsed as used and total bytes. Without that, the local system drive is
        /// reported, less 100 MB. Only an exception outside these steps returns -1.
        /// </summary>
        public int GetDiskFreeSpace(ref ulong freeBytesAvailable, ref ulong totalBytes, ref ulong totalFreeBytes, Dokan.DokanFileInfo info)
        {
            WebDAVResourceCache cache = null;
            lock (cacheCtl.MetaData.SyncRoot)
            {
                cache = cacheCtl.MetaData[DISK_FREE_SPACE];
            }
            if (cache != null)
            {
                totalBytes = ((DiskSpaceCache)cache).Total;
                // Free space is derived as total minus used, for example total 5000 and used 1200
                // give 3800 both free and available.
                totalFreeBytes = ((DiskSpaceCache)cache).Total - ((DiskSpaceCache)cache).Used;
                freeBytesAvailable = totalFreeBytes;
                return 0;
            }

            try
            {
                string quotaPath = setting.FullPath;
                // For a root mount the quota is read one level down: FullPath without its trailing
                // slash, "/", and the primary name, or the user name when no primary is set.
                if (cacheCtl.GetFolderType(setting.FullPath) == "root")
                {
                    if (String.IsNullOrEmpty(con.Primary))
                    {
                        quotaPath = WebDAVConnection.RemoveLastSlash(setting.FullPath) + "/" + con.User;
                    }
                    else
                    {
                        quotaPath = WebDAVConnection.RemoveLastSlash(setting.FullPath) + "/" + con.Primary;
                    }
                }
                string response = null;
                for (int i = 0; i < 3; ++i)
                {
                    try
                    {
                        // Quota requests use id 0 in serverFolderCtl, since the request is not
                        // tied to a Dokan handle.
                        serverFolderCtl.Enter(quotaPath, 0);
                        response = con.GetQuotaString(quotaPath);
                        break;
                    }
                    catch (UnauthorizedException)
                    {
                        logger.Warn("GetDiskFreeSpace UnauthorizedException");
                        if (i < 2)
                        {
                            continue;
                        }
                        // Failures after the retries report zero sizes with a return of 0, so the
                        // call still succeeds; nothing is cached, and the next call asks again.
                        freeBytesAvailable = 0;
                        totalBytes = 0;
                        totalFreeBytes = 0;
                        return 0;
                    }
                    catch (ConnectFailureException)
                    {
                        logger.Warn("GetDiskFreeSpace ConnectFailureException:");
                        if (i < 2)
                        {
                            continue;
                        }
                        TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                        freeBytesAvailable = 0;
                        totalBytes = 0;
                        totalFreeBytes = 0;
                        return 0;
                    }
                    catch (KeepAliveFailureException)
                    {
                        logger.Warn("GetDiskFreeSpace KeepAliveFailureException:");
                        if (i < 2)
                        {
                            continue;
                        }
                        TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 9), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                        freeBytesAvailable = 0;
                        totalBytes = 0;
                        totalFreeBytes = 0;
                        return 0;
                    }
                    catch (InternalServerErrorException)
                    {
                        logger.Warn("GetDiskFreeSpace Internal Server Error:");
                        if (i < 2)
                        {
                            continue;
                        }
                        TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 11), driveLetter), ResourceMessage.GetMessage(typeof(TelbevioDisk), 10), ToolTipIcon.Error, logger);
                        freeBytesAvailable = 0;
                        totalBytes = 0;
                        totalFreeBytes = 0;
                        return 0;
                    }
                    catch (Exception e)
                    {
                        logger.Error("GetDiskFreeSpace Error:" + quotaPath);
                        logger.Error(e, e);
                        freeBytesAvailable = 0;
                        totalBytes = 0;
                        totalFreeBytes = 0;
                        return 0;
                    }
                    finally
                    {
                        serverFolderCtl.Exit(quotaPath, true, 0, 4);
                    }
                }
                // For example "1200/5000/x" splits into three parts and gives used 1200 and total
                // 5000. A part that does not parse stays 0.
                string[] vs = response.Split('/');
                ulong used = 0;
                ulong total = 0;
                if (vs.Length > 2)
                {
                    UInt64.TryParse(vs[0], out used);
                    UInt64.TryParse(vs[1], out total);
                    freeBytesAvailable = total - used;
                    totalBytes = total;
                    totalFreeBytes = total - used;
                }
                else
                {
                    try
                    {
                        DriveInfo d = new DriveInfo(Environment.GetEnvironmentVariable("SystemDrive"));
                        // Available space on the system drive minus 104857600 bytes (100 MB),
                        // floored at 0; a drive with 5 GB free shows 5 GB less 100 MB.
                        freeBytesAvailable = (ulong)Math.Max(d.AvailableFreeSpace - 1024 * 1024 * 100, 0);
                        totalFreeBytes = freeBytesAvailable;
                        totalBytes = (ulong)d.TotalSize;
                        total = totalBytes;
                        used = total - totalFreeBytes;
                    }
                    catch (Exception ea)
                    {
                        logger.Error("GetDiskFreeSpace Error. " + ea.Message, ea);
                        freeBytesAvailable = 0;
                        totalBytes = 0;
                        totalFreeBytes = 0;
                    }
                }
                // The result is cached, including the local-drive fallback, so later calls return
                // it without a request.
                lock (cacheCtl.MetaData.SyncRoot)
                {
                    cacheCtl.MetaData[DISK_FREE_SPACE] = new DiskSpaceCache(used, total);
                }
                return 0;

            }
            catch (Exception e)
            {
                logger.Error("GetDiskFreeSpace Error. " + e.Message, e);
                return -1;
            }
        }

        /// <summary>
        /// Opens a directory handle. The root opens without a lookup. Virtual-store directories
        /// come from the local folder, subject to the VirtualStore application list. Other paths
        /// are checked in the cache and, failing that, with up to three server lookups. A missing
        /// entry gives path not found, a forbidden one access denied and a non-folder a generic
        /// failure, and 404 and 403 replies are cached so that repeats need no request.
        /// </summary>
        public int OpenDirectory(string filename, Dokan.DokanFileInfo info)
        {
            string processName = "";

            try
            {
                Process p = Process.GetProcessById((int)(info.ProcessId));
                processName = p.ProcessName.ToLower();
                p.Close();
            }
            catch (Exception e)
            {
                logger.Error(e, e);
            }

            if (filename == "\\")
            {
                info.Context = GetDefaultDirectoryContext(filename, processName);
                return 0;
            }

            // Virtual directories must already exist locally; they are never created by opening
            // them.
            if (virtualStoreCtl.IsVirtualPath(filename))
            {
                try
                {
                    if (!Directory.Exists(virtualStoreCtl.GetVirtualPath(filename)))
                    {
                        logger.Info("OpenDirectory VirtualStore ERROR_PATH_NOT_FOUND@" + info.InfoId + "/" + filename);
                        return -3;
                    }
                    TelbevioContext context = GetDefaultDirectoryContext(filename, processName);
                    if (accessControls != null)
                    {
                        bool found = false;
                        foreach (ElriBex.Telbevio.TelbevioDisk.Config.ApplicationElement a in accessControls.Applications)
                        {
                            if (context.ProcessName == a.Name && a.VirtualStore == "true")
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            logger.Debug("OpenDirectory in Virtual Store ERROR_ACCESS_DENIED (Not in white list)@" + info.InfoId + "/P" + info.ProcessId + "(" + context.ProcessName + ")/Name:" + filename);
                            return -5;
                        }
                    }
                    info.Context = context;
                    DirectoryInfo dirInfo = new DirectoryInfo(virtualStoreCtl.GetVirtualPath(filename));
                    context.SetTime(dirInfo.CreationTime, dirInfo.LastWriteTime);
                    context.Virtual = true;
                    context.WriteMode = true;
                    info.IsDirectory = true;

                    logger.Info("OpenDirectory VirtualStore@" + info.InfoId + "/" + filename);
                    return 0;
                }
                catch (Exception e)
                {
                    logger.Error(e, e);
                    return -1;
                }
            }

            string davFilename = FileNameToDAVFullPath(filename);

            try
            {
                operateCtl.Enter(davFilename, info.InfoId);

                TelbevioContext context = GetDefaultDirectoryContext(filename, processName);

                info.Context = context;

                WebDAVResourceCache cache = null;
                lock (cacheCtl.MetaData.SyncRoot)
                {
                    cache = cacheCtl.MetaData[davFilename];
                }

                // A cached non-existing entry answers ERROR_PATH_NOT_FOUND (-3) and a cached
                // forbidden one access denied, both without a server request.
                if (cache != null && !cache.Exist)
                {
                    logger.Info("OpenDirectory@" + info.InfoId + " cache hit!! (not exist) Name:" + filename);
                    return -3;
                }
                    
                if (cache != null && cache.Forbidden)
                {
                    logger.Info("OpenDirectory@" + info.InfoId + " cache hit!! (Forbidden) Name:" + filename);
                    return -5;
                }

                if (cache != null && cache.Resource != null)
                {
                    if (cache.Resource.ContentType == WebDAVResource.DAVContentType.COLLECTION)
                    {
                        logger.Info("OpenDirectory@" + info.InfoId + " cache hit!! Name:" + filename);
                        info.IsDirectory = true;
                        // The public address and delivery flag are copied onto the shared object;
                        // GetFileInformation and the delete callbacks read them from there.
                        if (context.SharedObject != null)
                        {
                            context.SharedObject.PublicAddress = cache.Resource.WebPublicAddress;
                            context.SharedObject.IsWebDelivery = cache.Resource.IsWebDelivery;
                        }
                        return 0;
                    }
                    else
                    {
                        info.IsDirectory = false;
                        logger.Error("OpenDirectory@" + info.InfoId + ": This is not folder(cache). " + filename);
                        return -1;
                    }
                }

                logger.Info("OpenDirectory@" + info.InfoId + ":" + filename);
                // Transient failures retry on attempts 0 and 1 and give -1 after the third; 404
                // and 403 are cached and answered as in CreateFile.
                for (int i = 0; i < 3; ++i)
                {
                    try
                    {

                        WebDAVResource dav = WebDAVResource.CreateWebDAVItem(con, setting.ServerRoot, davFilename, logger);
                        cache = new WebDAVResourceCache(true);
                        cache.Resource = dav;
                        lock (cacheCtl.MetaData.SyncRoot)
                        {
                            cacheCtl.MetaData[davFilename] = cache;
                        }
                        break;
                    }
                    catch (UnauthorizedException)
                    {
                        logger.Warn("OpenDirectory  UnauthorizedException " + filename);
                        if (i < 2)
                        {
                            continue;
                        }
                        return -1;
                    }
                    catch (ConnectFailureException)
                    {
                        logger.Warn("OpenDirectory  ConnectFailureException " + filename);
                        if (i < 2)
                        {
                            continue;
                        }
                        return -1;
                    }
                    catch (KeepAliveFailureException)
                    {
                        logger.Warn("OpenDirectory  KeepAliveFailureException " + filename);
                        if (i < 2)
                        {
                            continue;
                        }
                        return -1;
                    }
                    catch (InternalServerErrorException)
                    {
                        logger.Warn("OpenDirectory  Internal Server Error " + filename);
                        if (i < 2)
                        {
                            continue;
                        }
                        return -1;
                    }
                    catch (WebDAVException e)
                    {
                        if (e.InnerException != null && e.InnerException is WebException)
                        {
                            WebException w = (WebException)e.InnerException;
                            if (w.Status == WebExceptionStatus.ProtocolError)
                            {
                                if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.NotFound)
                                {
                                    lock (cacheCtl.MetaData.SyncRoot)
                                    {
                                        cacheCtl.MetaData[davFilename] = new WebDAVResourceCache(false);
                                    }
                                    return -3;
                                }
                                else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Forbidden)
                                {
                                    cache = new WebDAVResourceCache(true);
                                    cache.Forbidden = true;
                                    lock (cacheCtl.MetaData.SyncRoot)
                                    {
                                        cacheCtl.MetaData[davFilename] = cache;
                                    }
                                    return -5;
                                }
                                else
                                {
                                    logger.Error(w, w);
                                    return -1;
                                }
                            }
                            else
                            {
                                logger.Error(w, w);
                                return -1;
                            }
                        }
                        else
                        {
                            logger.Error(e, e);
                            return -1;
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("OpenDirectory Error@" + info.InfoId + ": " + filename);
                        logger.Error(e, e);
                        return -1;
                    }
                }
                // Only a collection opens as a directory; any other resource type is logged and
                // gives -1, with info.IsDirectory false.
                if (cache.Resource.ContentType == WebDAVResource.DAVContentType.COLLECTION)
                {
                    info.IsDirectory = true;
                    if (context.SharedObject != null)
                    {
                        context.SharedObject.PublicAddress = cache.Resource.WebPublicAddress;
                        context.SharedObject.IsWebDelivery = cache.Resource.IsWebDelivery;
                    }
                    return 0;
                }
                else
                {
                    info.IsDirectory = false;
                    logger.Error("OpenDirectory@" + info.InfoId + ": This is not folder." + filename);
                    return -1;
                }
            }
            catch (Exception e)
            {
                logger.Error("OpenDirectory Error@" + info.InfoId + ": " + filename);
                logger.Error(e, e);
                return -1;
            }
            finally
            {
                if (davFilename != null)
                {
                    operateCtl.Exit(davFilename, false, info.InfoId, 105);
                }
            }
        }

        /// <summary>
        /// Creates a folder. When Dokan passes no context, a directory context is made; it is
        /// virtual if the path is in the virtual store, subject to the application list. Virtual
        /// paths create the local folder. Other paths check the cache for an existing entry, then
        /// create the folder on the server with up to three attempts and add the name to the
        /// parent's child list. ClearCacheOnClose makes CleanupFile drop the entry, so its metadata
        /// is read fresh next time.
        /// </summary>
        public int CreateDirectory(string filename, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;

            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn("CreateDirectory: Already Cleanuped. " + filename);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("CreateDirectory Error:" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }

            // A context supplied by Dokan is kept as it is; only a missing one is replaced by a
            // new directory context.
            if (info.Context == null)
            {
                string processName = "";

                try
                {
                    Process p = Process.GetProcessById((int)(info.ProcessId));
                    processName = p.ProcessName.ToLower();
                    p.Close();
                }
                catch (Exception e)
                {
                    logger.Error(e, e);
                }

                context = GetDefaultDirectoryContext(filename, processName);
                info.Context = context;
                if (virtualStoreCtl.IsVirtualPath(filename))
                {
                    context.Virtual = true;
                    if (accessControls != null)
                    {
                        bool found = false;
                        foreach (ElriBex.Telbevio.TelbevioDisk.Config.ApplicationElement a in accessControls.Applications)
                        {
                            if (context.ProcessName == a.Name && a.VirtualStore == "true")
                            {
                                found = true;
                                break;
                            }
                        }
                        if (!found)
                        {
                            logger.Debug("CreateDirectory in Virtual Store ERROR_ACCESS_DENIED (Not in white list)@" + info.InfoId + "/P" + info.ProcessId + "(" + context.ProcessName + ")/Name:" + filename);
                            return -5;
                        }
                    }
                }
            }
            // As in CreateFile, nothing may be created under "\Recycled".
            if (filename.StartsWith("\\Recycled"))
            {
                logger.Info("CreateDirectory Recycled:" + filename);
                return -5;
            }
            if (context.Virtual)
            {
                logger.Info("CreateDirectory VirtualStore:" + filename);
                Directory.CreateDirectory(virtualStoreCtl.GetVirtualPath(filename));
                return 0;
            }

            string davFilename = FileNameToDAVFullPath(filename);

            WebDAVResourceCache cache = null;
            lock (cacheCtl.MetaData.SyncRoot)
            {
                cache = cacheCtl.MetaData[davFilename];
            }

            // A cached existing entry answers already exists without a request; a cached
            // non-existing one still goes to the server.
            if (cache != null && cache.Exist)
            {
                return -183;//ERROR_ALREADY_EXISTS
            }

            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    Dokan.DokanNet.DokanResetTimeout(2 * 60 * 1000, info);

                    logger.Info("CreateDirectory@" + info.InfoId + ":IsDirectory " + info.IsDirectory + ":DeleteOnClose " + info.DeleteOnClose + ":" + filename);
                    // Folder creation is serialized on the parent folder, and the Exit in the
                    // finally runs for every attempt.
                    serverFolderCtl.Enter(GetParentPath(davFilename), info.InfoId);
                    con.FileMakeDirectory(davFilename);
                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        cacheCtl.MetaData.AddChild(GetParentPath(davFilename), davFilename);

                        // The child is added to the parent's list and ClearCacheOnClose is set
                        // under the same MetaData lock.
                        context.ClearCacheOnClose = true;
                    }
                    return 0;
                }
                catch (UnauthorizedException)
                {
                    logger.Warn("CreateDirectory UnauthorizedException:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (ConnectFailureException)
                {
                    logger.Warn("CreateDirectory ConnectFailureException:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (KeepAliveFailureException)
                {
                    logger.Warn("CreateDirectory KeepAliveFailureException:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (InternalServerErrorException)
                {
                    logger.Warn("CreateDirectory InternalServerErrorException:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (WebDAVException e)
                {
                    if (e.InnerException != null && e.InnerException is WebException)
                    {
                        WebException w = (WebException)e.InnerException;
                        if (w.Status == WebExceptionStatus.ProtocolError)
                        {
                            // 405 is answered as already exists, 403 as access denied and 409 (no
                            // parent folder) as path not found; other statuses give -1.
                            if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.MethodNotAllowed)
                            {
                                return -183;//ERROR_ALREADY_EXISTS
                            }
                            else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Forbidden)
                            {
                                return -5;//ERROR_ACCESS_DENIED
                            }
                            else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Conflict)
                            {
                                return -3;//ERROR_PATH_NOT_FOUND
                            }
                            else
                            {
                                logger.Error("CreateDirectory Error:" + filename + "/" + w.Message, w);
                                return -1;
                            }
                        }
                        else
                        {
                            logger.Error("CreateDirectory Error:" + filename + "/" + w.Message, w);
                            return -1;
                        }
                    }
                    else
                    {
                        logger.Error("CreateDirectory Error:" + filename + "/" + e.Message, e);
                        return -1;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("CreateDirectory Error:" + filename + "/" + e.Message, e);
                    return -1;
                }
                finally
                {
                    serverFolderCtl.Exit(GetParentPath(davFilename), true, info.InfoId, 6);
                }
            }
            return -1;
        }

        /// <summary>
        /// Renames or moves on the server, then rewrites every local record keyed by the old path:
        /// lockCtl, the metadata cache, the content cache, writeFileCtl and operateCtl.
        /// Virtual-store handles are refused. With the trash box on, the trash folder itself and
        /// its desktop.ini inside a user or group folder cannot be moved. Transient failures retry
        /// up to three times.
        /// </summary>
        public int MoveFile(string oldname, string newname, bool replace, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn("MoveFile: Already Cleanuped. " + oldname);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("MoveFile Error:" + oldname);
                    logger.Error(e, e);
                    return -1;
                }
            }
            if (context.Virtual)
            {
                return -5;
            }
            string davOldname = FileNameToDAVFullPath(oldname);
            string davNewname = FileNameToDAVFullPath(newname);

            // The trash-box check is a guard only: any error inside it is logged and the move goes
            // on.
            if (setting.UseTrashBox)
            {
                try
                {
                    // pos - 1 drops the slash in front of the trash folder name, so for
                    // "/dav/user1/" plus the trash name, p is "/dav/user1", the folder whose type
                    // decides whether the guard applies.
                    int pos = davOldname.IndexOf(Common.Constants.TRASH_BOX_FOLDER_NAME);
                    if (pos != -1)
                    {
                        string p = davOldname.Substring(0, pos - 1);
                        string folderType = cacheCtl.GetFolderType(p);
                        if (folderType == "user" || folderType == "group")
                        {
                            if (davOldname.Substring(pos) == Common.Constants.TRASH_BOX_FOLDER_NAME)
                            {
                                TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 16)), ResourceMessage.GetMessage(typeof(TelbevioDisk), 17), ToolTipIcon.Error, logger);
                                return -5;
                            }
                            else if (davOldname.Substring(pos) == Common.Constants.TRASH_BOX_FOLDER_NAME + "/desktop.ini")
                            {
                                TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 16)), ResourceMessage.GetMessage(typeof(TelbevioDisk), 17), ToolTipIcon.Error, logger);
                                return -5;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    logger.Error(e, e);
                }
            }
            // Tracks the path operateCtl is held under. After a successful move operateCtl.Rename
            // moves the hold to the new path, so the finally must Exit with the new name.
            string davFilename = davOldname;

            try
            {
                operateCtl.Enter(davOldname, info.InfoId);

                WebDAVResourceCache cache = null;
                lock (cacheCtl.MetaData.SyncRoot)
                {
                    cache = cacheCtl.MetaData[davNewname];
                }
                // With replace false, a cached existing target fails at once; in every other case
                // the server decides.
                if (cache != null && cache.Exist && !replace)
                {
                    return -183;//Exist
                }
                for (int i = 0; i < 3; ++i)
                {
                    try
                    {
                        Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);
                        LockDiscovery discMove = null;
                        // As with uploads, the server lock token is sent only when this same
                        // process holds the lock on the old path.
                        LockInfo lockInfo = lockCtl.GetLockInfo(davOldname);
                        if (lockInfo != null && lockInfo.IsLocked && lockInfo.ServerLock && lockInfo.ProcessID == info.ProcessId)
                        {
                            logger.Info("MoveFile ServerLocked@" + info.InfoId + ":" + davOldname + " to " + davNewname);
                            discMove = lockInfo.LockDiscovery;
                        }

                        logger.Info("MoveFile@" + info.InfoId + ":" + davOldname + " to " + davNewname);
                        serverFolderCtl.Enter(GetParentPath(davOldname), info.InfoId);
                        // The server move happens first; the local records below are rewritten
                        // only after it succeeds.
                        con.FileMove(davOldname, davNewname, replace, discMove);
                        lockCtl.Rename(davOldname, davNewname);
                        // Under one MetaData lock, the old name leaves its parent's list and is
                        // recorded as not existing, so a following open fails without a request.
                        // The new name joins its parent's list and takes over the old resource
                        // with its new relative path, or has its entry dropped when no resource
                        // was cached.
                        lock (cacheCtl.MetaData.SyncRoot)
                        {
                            WebDAVResourceCache oldcache = cacheCtl.MetaData[davOldname];
                            cacheCtl.MetaData.RemoveChild(GetParentPath(davOldname), davOldname);
                            cacheCtl.MetaData[davOldname] = new WebDAVResourceCache(false);

                            cacheCtl.MetaData.AddChild(GetParentPath(davNewname), davNewname);

                            if (oldcache != null && oldcache.Resource != null)
                            {
                                oldcache.Resource.RelativePath = FileNameToDAVRelativePath(newname);
                                cacheCtl.MetaData[davNewname] = oldcache;
                            }
                            else
                            {
                                cacheCtl.MetaData.Remove(davNewname);
                            }
                        }
                        // The remaining registries are re-keyed in this order: content cache,
                        // open-file registry with the new Windows name, then the operateCtl hold.
                        cacheCtl.Rename(davOldname, davNewname);
                        writeFileCtl.Rename(davOldname, davNewname, newname);

                        operateCtl.Rename(davOldname, davNewname);

                        davFilename = davNewname;

                        logger.Info("MoveFile OK:" + davOldname + " to " + davNewname);
                        return 0;
                    }
                    catch (UnauthorizedException)
                    {
                        logger.Warn("MoveFile UnauthorizedException:" + davOldname + " to " + davNewname);
                        if (i < 2)
                        {
                            continue;
                        }
                        return -1;
                    }
                    catch (ConnectFailureException)
                    {
                        logger.Warn("MoveFile ConnectFailureException:" + davOldname + " to " + davNewname);
                        if (i < 2)
                        {
                            continue;
                        }
                        return -1;
                    }
                    catch (KeepAliveFailureException)
                    {
                        logger.Warn("MoveFile KeepAliveFailureException:" + davOldname + " to " + davNewname);
                        if (i < 2)
                        {
                            continue;
                        }
                        return -1;
                    }
                    catch (InternalServerErrorException)
                    {
                        logger.Warn("MoveFile Internal Server Error:" + davOldname + " to " + davNewname);
                        if (i < 2)
                        {
                            continue;
                        }
                        return -1;
                    }
                    catch (WebDAVException e)
                    {
                        if (e.InnerException != null && e.InnerException is WebException)
                        {
                            WebException w = (WebException)e.InnerException;
                            if (w.Status == WebExceptionStatus.ProtocolError)
                            {
                                if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.MethodNotAllowed)
                                {
                                    return -183;
                                }
                                else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Forbidden)
                                {
                                    // A 403 may carry an X-NG-REFUSAL-EXTENSION header with the
                                    // refused extension, which is shown in a tooltip before access
                                    // denied is returned.
                                    string reason = ((HttpWebResponse)w.Response).Headers.Get("X-NG-REFUSAL-EXTENSION");
                                    if (!string.IsNullOrEmpty(reason))
                                    {
                                        TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 18), reason), ResourceMessage.GetMessage(typeof(TelbevioDisk), 19), ToolTipIcon.Error, logger);
                                    }
                                    return -5;
                                }
                                else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Conflict)
                                {
                                    return -3;
                                }
                                else if (((HttpWebResponse)w.Response).StatusCode == (HttpStatusCode)423)
                                {
                                    // 423 (locked) is answered with ERROR_SHARING_VIOLATION (-32).
                                    return -32;
                                }
                                else
                                {
                                    logger.Error("MoveFile Error:" + davOldname + " to " + davNewname + "/" + w.Message, w);
                                    return -1;
                                }
                            }
                            else
                            {
                                logger.Error("MoveFile Error:" + davOldname + " to " + davNewname + "/" + w.Message, w);
                                return -1;
                            }
                        }
                        else
                        {
                            logger.Error("MoveFile Error:" + davOldname + " to " + davNewname + "/" + e.Message, e);
                            return -1;
                        }
                    }
                    catch (Exception e)
                    {
                        logger.Error("MoveFile Error:" + davOldname + " to " + davNewname + "/" + e.Message, e);
                        return -1;
                    }
                    finally
                    {
                        serverFolderCtl.Exit(GetParentPath(davOldname), true, info.InfoId, 7);
                    }
                }
                // Reached only if the loop ends without returning, which every path inside it
                // does.
                return -1;
            }
            finally
            {
                operateCtl.Exit(davFilename, false, info.InfoId, 106);
            }
        }

        /// <summary>
        /// Removes a folder. Virtual-store folders are deleted locally together with their
        /// contents. For the explorer and dllhost processes the trash box is tried first, and if it
        /// is not used a folder with a public address is refused with a warning. Otherwise the
        /// folder must be empty on the server, which is checked by listing it, before it is
        /// removed, and the cache records it as gone.
        /// </summary>
        public int DeleteDirectory(string filename, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn("DeleteDirectory: Already Cleanuped. " + filename);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("DeleteDirectory Error:" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }
            else
            {
                logger.Error("DeleteDirectory Context Error:" + filename);
                return -1;
            }
            if (context.Virtual)
            {
                logger.Info("DeleteDirectory VirtualStore:" + filename);
                Directory.Delete(virtualStoreCtl.GetVirtualPath(filename), true);
                return 0;
            }
            // Only deletions from these two process names go to the trash box or get the
            // public-address warning; other programs delete directly.
            if (context.ProcessName == "explorer" || context.ProcessName == "dllhost")
            {
                try
                {
                    if (MoveToTrashBox(filename, info))
                    {
                        return 0;
                    }
                }
                catch (TrashBoxDeleteException)
                {
                    TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 20)), ResourceMessage.GetMessage(typeof(TelbevioDisk), 21), ToolTipIcon.Error, logger);
                    return -5;
                }
                // A folder shared through a public address is not deleted from these processes; a
                // warning names it and access denied is returned.
                if (context.SharedObject != null && !String.IsNullOrEmpty(context.SharedObject.PublicAddress))
                {
                    TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 22), Path.GetFileName(filename)), ResourceMessage.GetMessage(typeof(TelbevioDisk), 21), ToolTipIcon.Warning, logger);
                    return -5;
                }
            }
            string davFilename = FileNameToDAVFullPath(filename);

            WebDAVResourceCache cache = null;
            lock (cacheCtl.MetaData.SyncRoot)
            {
                cache = cacheCtl.MetaData[davFilename];
            }
            // A cached non-existing entry answers file not found without a request.
            if (cache != null && !cache.Exist)
            {
                return -2; //ERROR_FILE_NOT_FOUND
            }

            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);

                    logger.Info("DeleteDirectory Empty Check:" + filename);
                    // The emptiness check and the removal run within one attempt under the parent
                    // folder's serverFolderCtl hold, so other guarded requests on that parent
                    // wait.
                    serverFolderCtl.Enter(GetParentPath(davFilename), info.InfoId);
                    if (con.GetFileList(davFilename, setting.ServerRoot).Count > 0)
                    {
                        return -145;//ERROR_DIR_NOT_EMPTY
                    }

                    logger.Info("DeleteDirectory:" + filename);
                    con.FileRemove(davFilename);
                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        cacheCtl.MetaData.RemoveChild(GetParentPath(davFilename), davFilename);
                        // The removed folder leaves its parent's child list and is recorded as not
                        // existing, so following opens fail without a request.
                        cacheCtl.MetaData[davFilename] = new WebDAVResourceCache(false);
                    }
                    // Marks the handle delete-on-close so CleanupFile drops the entry from the
                    // cache when the handle is cleaned up.
                    context.DeleteOnClose = true;
                    return 0;
                }
                catch (UnauthorizedException)
                {
                    logger.Warn("DeleteDirectory UnauthorizedException:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (ConnectFailureException)
                {
                    logger.Warn("DeleteDirectory ConnectFailureException:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (KeepAliveFailureException)
                {
                    logger.Warn("DeleteDirectory KeepAliveFailureException:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (InternalServerErrorException)
                {
                    logger.Warn("DeleteDirectory Internal Server Error:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (WebDAVException e)
                {
                    if (e.InnerException != null && e.InnerException is WebException)
                    {
                        WebException w = (WebException)e.InnerException;
                        if (w.Status == WebExceptionStatus.ProtocolError)
                        {
                            if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.NotFound)
                            {
                                return -2;
                            }
                            else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Forbidden)
                            {
                                return -5;
                            }
                            else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Conflict)
                            {
                                return -3;
                            }
                            else
                            {
                                logger.Error(w, w);
                                return -1;
                            }
                        }
                        else
                        {
                            logger.Error(w, w);
                            return -1;
                        }
                    }
                    else
                    {
                        logger.Error(e, e);
                        return -1;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("DeleteDirectory Error:" + davFilename);
                    logger.Error(e, e);
                    return -1;
                }
                finally
                {
                    serverFolderCtl.Exit(GetParentPath(davFilename), true, info.InfoId, 8);
                }
            }
            return -1;
        }

        /// <summary>
        /// Moves a file or folder into the trash folder of the nearest user or group folder instead
        /// of deleting it. It returns false, so the caller deletes normally, when the trash box is
        /// off, the item is already inside a trash folder, no user or group ancestor exists, or the
        /// server fails. It throws TrashBoxDeleteException for the trash folder itself or its
        /// desktop.ini. Everything runs under the MetaData lock, so other cache users wait for the
        /// whole server exchange.
        /// </summary>
        public bool MoveToTrashBox(string filename, Dokan.DokanFileInfo info)
        {
            if (!setting.UseTrashBox) return false;

            lock (cacheCtl.MetaData.SyncRoot)
            {
                try
                {
                    string davFilename = FileNameToDAVFullPath(filename);
                    int pos = davFilename.IndexOf(Common.Constants.TRASH_BOX_FOLDER_NAME);
                    if (pos != -1)
                    {
                        string p = davFilename.Substring(0, pos - 1);
                        string folderType = cacheCtl.GetFolderType(p);
                        // Inside a user or group folder, the trash folder itself or its
                        // desktop.ini throws, and anything below the trash folder (its name
                        // followed by '/') returns false, so that it is really deleted.
                        if (folderType == "user" || folderType == "group")
                        {
                            if (davFilename.Substring(pos) == Common.Constants.TRASH_BOX_FOLDER_NAME)
                            {
                                throw new TrashBoxDeleteException(Common.Constants.TRASH_BOX_FOLDER_NAME);
                            }
                            else if (davFilename.Substring(pos) == Common.Constants.TRASH_BOX_FOLDER_NAME + "/desktop.ini")
                            {
                                throw new TrashBoxDeleteException("desktop.ini");
                            }
                            else if (davFilename.Length > pos + Common.Constants.TRASH_BOX_FOLDER_NAME.Length)
                            {
                                if (davFilename[pos + Common.Constants.TRASH_BOX_FOLDER_NAME.Length] == '/')
                                {
                                    return false;
                                }
                            }
                            else
                            {
                                return false;
                            }
                        }
                    }
                    // Walks the path from the server root one component at a time and asks the
                    // folder type of each prefix. The first "user" or "group" prefix is the
                    // collection that owns the trash folder, and an empty type ends the search
                    // with false. For example "/groups/sales/doc.txt" tests root/groups, then
                    // root/groups/sales.
                    string[] paths = FileNameToDAVRelativePath(filename).Split('/');
                    string userCollection = null;
                    StringBuilder sb = new StringBuilder(WebDAVConnection.RemoveLastSlash(setting.ServerRoot));
                    for (int i = 0; i < paths.Length; ++i)
                    {
                        if (paths[i].Length != 0)
                        {
                            sb.Append("/");
                            sb.Append(paths[i]);
                            string folderType = cacheCtl.GetFolderType(sb.ToString());
                            if (folderType == "")
                            {
                                return false;
                            }
                            if (folderType == "user" || folderType == "group")
                            {
                                userCollection = sb.ToString();
                                break;
                            }
                        }
                    }

                    if (userCollection == null) return false;

                    // The trash folder sits directly in the owning collection, for example
                    // root/groups/sales followed by "/" and the trash folder name.
                    string trashboxPath = userCollection + "/" + Common.Constants.TRASH_BOX_FOLDER_NAME;

                    bool hasDesktopIni = false;

                    for (int i = 0; i < 3; ++i)
                    {
                        try
                        {
                            Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);

                            // A missing trash folder is created, and a small desktop.ini with
                            // shell icon settings is uploaded into it through the same Upload
                            // monitoring as in CleanupFile. A failed upload retries the loop; the
                            // folder then exists, so that pass ends without a desktop.ini and
                            // hasDesktopIni stays false.
                            if (!con.FileExsists(trashboxPath))
                            {
                                con.FileMakeDirectory(trashboxPath);



                                string tempPath = System.IO.Path.GetTempFileName();
                                System.IO.FileStream f = new System.IO.FileStream(tempPath, System.IO.FileMode.Open, System.IO.FileAccess.ReadWrite);
                                // The desktop.ini text is encoded as UTF-8 and written to a system
                                // temporary file, which is deleted after a successful upload.
                                byte[] data = Encoding.UTF8.GetBytes("[.ShellClassInfo]\r\nIconFile=%SystemRoot%\\system32\\shell32.dll\r\nIconIndex=32\r\nIconResource=%SystemRoot%\\system32\\SHELL32.dll,32\r\n");
                                f.Write(data, 0, data.Length);
                                f.Close();
                                Upload desktopIniUpload = new Upload(tempPath, trashboxPath + "/desktop.ini", 0, -1, con.CertificatePolicy, con.LogManager, con.Credential, con.Proxy, true, false, con.UploadDivideSize, con.LastCookie, cacheCtl, con, null, DateTime.Now, DateTime.Now, logger);
                                desktopIniUpload.EncryptKey = con.EncryptKey;
                                desktopIniUpload.HttpVersion = con.HttpVersion;
                                desktopIniUpload.Lang = TelbevioDiskForm.Lang;
                                Thread desktopIniUploadThread = new Thread(new ThreadStart(desktopIniUpload.Run));
                                desktopIniUploadThread.Name = "TelbevioDiskFileUpload";
                                desktopIniUpload.Thread = desktopIniUploadThread;
                                desktopIniUploadThread.Start();

                                ProgressCounter pc = new ProgressCounter();

                                pc.SetTotalBytes(data.Length);

                                Progress pp = null;

                                TelbevioDiskForm.ChangeNotifyStatus(NotifyStatus.Write);
                                int loopCount = 0;
                                while (desktopIniUpload.Thread.IsAlive)
                                {
                                    Thread.Sleep(50);
                                    System.Windows.Forms.Application.DoEvents();
                                    pc.Update(desktopIniUpload.SentByte);
                                    loopCount++;
                                    // As in CleanupFile, a progress window opens on the 24th poll,
                                    // about 1.2 seconds, when less than 20 percent has been sent.
                                    if (pp == null && loopCount == 24 * 1 && !pc.Is20PercentProgressed())
                                    {
                                        pp = new Progress(false);
                                        pp.SetUploadThread(desktopIniUpload);
                                        pp.SetProgressBar(data.Length);
                                        pp.Show();
                                    }
                                }
                                if (pp != null)
                                {
                                    pp.Close();
                                    pp.Dispose();
                                    pp = null;
                                }
                                TelbevioDiskForm.ChangeNotifyStatus(NotifyStatus.Normal);
                                if (desktopIniUpload.Errors != null)
                                {
                                    continue;
                                }
                                File.Delete(tempPath);
                                hasDesktopIni = true;
                            }
                            break;
                        }
                        catch (UnauthorizedException)
                        {
                            logger.Warn("MoveToTrashBox UnauthorizedException:" + filename);
                        }
                        catch (ConnectFailureException)
                        {
                            logger.Warn("MoveToTrashBox ConnectFailureException:" + filename);
                        }
                        catch (KeepAliveFailureException)
                        {
                            logger.Warn("MoveToTrashBox KeepAliveFailureException:" + filename);
                        }
                        catch (InternalServerErrorException)
                        {
                            logger.Warn("MoveToTrashBox Internal Server Error:" + filename);
                        }
                        catch (Exception e)
                        {
                            logger.Error("MoveToTrashBox Error:" + filename);
                            logger.Error(e, e);
                            break;
                        }
                    }

                    // Only a freshly uploaded desktop.ini gets properties: the file is marked
                    // Hidden|System (2 + 4 = 6), and the trash folder is flagged read-only.
                    if (hasDesktopIni)
                    {
                        for (int i = 0; i < 3; ++i)
                        {
                            try
                            {
                                con.PutProperty(trashboxPath + "/desktop.ini", "telbeviodisk-attributes", ((int)(FileAttributes.Hidden | FileAttributes.System)).ToString(), "http://www.vendor.example/telbevio/");
                                con.PutProperty(trashboxPath, "telbeviodisk-readonly", "1", "http://www.vendor.example/telbevio/");

                                break;
                            }
                            catch (UnauthorizedException)
                            {
                                logger.Warn("CloseFile Set Attribute UnauthorizedException:" + filename);
                            }
                            catch (ConnectFailureException)
                            {
                                logger.Warn("CloseFile Set Attribute ConnectFailureException:" + filename);
                            }
                            catch (KeepAliveFailureException)
                            {
                                logger.Warn("CloseFile Set Attribute KeepAliveFailureException:" + filename);
                            }
                            catch (InternalServerErrorException)
                            {
                                logger.Warn("CloseFile Set Attribute Internal Server Error:" + filename);
                            }
                            catch (Exception e)
                            {
                                logger.Error("CloseFile Set Attribute Error:" + filename);
                                logger.Error(e, e);
                                break;
                            }
                        }
                    }

                    // A name clash in the trash is resolved with "(1)", "(2)" and so on, up to
                    // 9999, for example doc.txt then doc(1).txt. If all of them exist, the last
                    // candidate is used.
                    string moveToPath = trashboxPath + @"/" + Path.GetFileName(davFilename);
                    for (int i = 0; i < 3; ++i)
                    {
                        try
                        {
                            if (con.FileExsists(moveToPath))
                            {
                                for (int b = 1; b < 10000; ++b)
                                {
                                    moveToPath = trashboxPath + "/" + Path.GetFileNameWithoutExtension(davFilename) + "(" + b + ")" + Path.GetExtension(davFilename);
                                    if (!con.FileExsists(moveToPath))
                                    {
                                        break;
                                    }
                                }
                            }
                            break;
                        }
                        catch (UnauthorizedException)
                        {
                            logger.Warn("MoveToTrashBox UnauthorizedException:" + filename);
                            if (i < 2)
                            {
                                continue;
                            }
                            return false;
                        }
                        catch (ConnectFailureException)
                        {
                            logger.Warn("MoveToTrashBox ConnectFailureException:" + filename);
                            if (i < 2)
                            {
                                continue;
                            }
                            return false;
                        }
                        catch (KeepAliveFailureException)
                        {
                            logger.Warn("MoveToTrashBox KeepAliveFailureException:" + filename);
                            if (i < 2)
                            {
                                continue;
                            }
                            return false;
                        }
                        catch (InternalServerErrorException)
                        {
                            logger.Warn("MoveToTrashBox Internal Server Error:" + filename);
                            if (i < 2)
                            {
                                continue;
                            }
                            return false;
                        }
                        catch (Exception e)
                        {
                            logger.Error("MoveToTrashBox Error:" + filename);
                            logger.Error(e, e);
                            return false;
                        }
                    }

                    for (int i = 0; i < 3; ++i)
                    {
                        try
                        {
                            string davOldname = davFilename;
                            string davNewname = moveToPath;
                            logger.Info("MoveFile@" + info.InfoId + ":" + davOldname + " to " + davNewname);
                            // Moves without replace, so an existing item in the trash is never
                            // overwritten.
                            con.FileMove(davOldname, davNewname, false);
                            // The cache is updated as in MoveFile: the old name is gone from its
                            // parent and recorded as not existing, and the new name joins the
                            // trash folder's child list.
                            lock (cacheCtl.MetaData.SyncRoot)
                            {
                                WebDAVResourceCache oldcache = cacheCtl.MetaData[davOldname];
                                cacheCtl.MetaData.RemoveChild(GetParentPath(davOldname), davOldname);
                                cacheCtl.MetaData[davOldname] = new WebDAVResourceCache(false);

                                cacheCtl.MetaData.AddChild(GetParentPath(davNewname), davNewname);

                                if (oldcache != null)
                                {
                                    // tn is the new URL with the server root removed but its
                                    // leading slash kept; the moved cache entry gets the relative
                                    // path derived from it and is stored under the new URL.
                                    string tn = davNewname.Substring(setting.ServerRoot.Length - 1);
                                    oldcache.Resource.RelativePath = FileNameToDAVRelativePath(tn);
                                    cacheCtl.MetaData[davNewname] = oldcache;
                                }
                                else
                                {
                                    cacheCtl.MetaData.Remove(davNewname);
                                }
                            }
                            cacheCtl.Rename(davOldname, davNewname);
                            logger.Info("MoveFile OK:" + davOldname + " to " + davNewname);

                            // The moved item is given an expiry TrashBoxExpire days from now; for
                            // example 30 expires it 30 days after the deletion.
                            con.SetFileExpire(davNewname, DateTime.Now.AddDays(setting.TrashBoxExpire));

                            return true;
                        }
                        catch (UnauthorizedException)
                        {
                            logger.Warn("MoveToTrashBox UnauthorizedException:" + filename);
                            if (i < 2)
                            {
                                continue;
                            }
                            return false;
                        }
                        catch (ConnectFailureException)
                        {
                            logger.Warn("MoveToTrashBox ConnectFailureException:" + filename);
                            if (i < 2)
                            {
                                continue;
                            }
                            return false;
                        }
                        catch (KeepAliveFailureException)
                        {
                            logger.Warn("MoveToTrashBox KeepAliveFailureException:" + filename);
                            if (i < 2)
                            {
                                continue;
                            }
                            return false;
                        }
                        catch (InternalServerErrorException)
                        {
                            logger.Warn("MoveToTrashBox Internal Server Error:" + filename);
                            if (i < 2)
                            {
                                continue;
                            }
                            return false;
                        }
                        catch (WebDAVException e)
                        {
                            if (e.InnerException != null && e.InnerException is WebException)
                            {
                                WebException w = (WebException)e.InnerException;
                                if (w.Status == WebExceptionStatus.ProtocolError)
                                {
                                    // A locked item (423) returns false without logging; the
                                    // caller then goes on with its own checks and delete.
                                    if (((HttpWebResponse)w.Response).StatusCode == (HttpStatusCode)423)
                                    {
                                        return false;
                                    }
                                }
                            }
                            logger.Error(e, e);
                            return false;
                        }
                        catch (Exception e)
                        {
                            logger.Error(e, e);
                            return false;
                        }
                    }
                }
                catch (TrashBoxDeleteException e)
                {
                    // Rethrown so that the caller can show the "cannot delete trash box" message;
                    // any other exception is logged and false is returned.
                    throw e;
                }
                catch (Exception e)
                {
                    logger.Error(e, e);
                }
                return false;
            }
        }

        /// <summary>
        /// Deletes a file. Virtual-store files close their local stream and are removed locally.
        /// For the explorer and dllhost processes the trash box is tried first, and a file with a
        /// public address is refused. A cached non-existing entry gives file not found; otherwise
        /// DeleteFileSub removes the file on the server at once. That clears ExistsOnServer, so the
        /// later CleanupFile does not delete it a second time.
        /// </summary>
        public int DeleteFile(string filename, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = (TelbevioContext)info.Context;

            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn("DeleteFile: Already Cleanuped. " + filename);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("DeleteFile Error:" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }
            else
            {
                logger.Error("DeleteFile Context Error:" + filename);
                return -1;
            }

            // The local stream is closed first, so File.Delete does not fail on this handle's own
            // open file.
            if (context.Virtual)
            {
                lock (context.StreamLock)
                {
                    if (context.FileStream != null)
                    {
                        context.CloseStream();
                    }
                }
                logger.Info("DeleteFile VirtualStore:" + filename);
                File.Delete(virtualStoreCtl.GetVirtualPath(filename));
                return 0;
            }
            string davFilename = FileNameToDAVFullPath(filename);

            try
            {
                operateCtl.Enter(davFilename, info.InfoId);

                if (context.ProcessName == "explorer" || context.ProcessName == "dllhost")
                {
                    try
                    {
                        if (MoveToTrashBox(filename, info))
                        {
                            return 0;
                        }
                    }
                    catch (TrashBoxDeleteException)
                    {
                        TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 20)), ResourceMessage.GetMessage(typeof(TelbevioDisk), 21), ToolTipIcon.Error, logger);
                        return -5;
                    }

                    if (context.SharedObject != null && !String.IsNullOrEmpty(context.SharedObject.PublicAddress))
                    {
                        TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(TelbevioDisk), 23), Path.GetFileName(filename)), ResourceMessage.GetMessage(typeof(TelbevioDisk), 21), ToolTipIcon.Warning, logger);
                        return -5;
                    }
                }

                WebDAVResourceCache cache = null;
                lock (cacheCtl.MetaData.SyncRoot)
                {
                    cache = cacheCtl.MetaData[davFilename];
                }
                // A cached non-existing entry answers file not found without a request.
                if (cache != null && !cache.Exist)
                {
                    return -2; //ERROR_FILE_NOT_FOUND
                }

                return DeleteFileSub(davFilename, context, filename, info);
            }
            finally
            {
                if (davFilename != null)
                {
                    operateCtl.Exit(davFilename, false, info.InfoId, 104);
                }
            }
        }

        /// <summary>
        /// Removes path on the server with up to three attempts. It then records the path as not
        /// existing, takes it out of its parent's child list and drops its content cache. The
        /// context becomes delete-on-close and no longer on the server, which stops CleanupFile
        /// from uploading times or attributes for it. 404, 403, 409 and 423 map to file not found,
        /// access denied, path not found and sharing violation.
        /// </summary>
        public int DeleteFileSub(string path, TelbevioContext context, string filename, Dokan.DokanFileInfo info)
        {
            for (int i = 0; i < 3; ++i)
            {
                try
                {
                    Dokan.DokanNet.DokanResetTimeout(5 * 60 * 1000, info);

                    logger.Info("DeleteFile@" + info.InfoId + "/Name:" + filename);
                    // The delete is serialized on the parent folder, like the other requests that
                    // change a folder's children.
                    serverFolderCtl.Enter(GetParentPath(path), info.InfoId);
                    con.FileRemove(path);
                    lock (cacheCtl.MetaData.SyncRoot)
                    {
                        cacheCtl.MetaData.RemoveChild(GetParentPath(path), path);
                        cacheCtl.MetaData[path] = new WebDAVResourceCache(false);
                    }
                    // The content cache is dropped after the metadata, so a new file created under
                    // the same name never reads the deleted content.
                    cacheCtl.Remove(path);
                    context.DeleteOnClose = true;
                    context.ExistsOnServer = false;
                    return 0;
                }
                catch (UnauthorizedException)
                {
                    logger.Warn("DeleteFile UnauthorizedException@" + info.InfoId + "/Name:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (ConnectFailureException)
                {
                    logger.Warn("DeleteFile ConnectFailureException@" + info.InfoId + "/Name:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (KeepAliveFailureException)
                {
                    logger.Warn("DeleteFile KeepAliveFailureException@" + info.InfoId + "/Name:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (InternalServerErrorException)
                {
                    logger.Warn("DeleteFile Internal Server Error@" + info.InfoId + "/Name:" + filename);
                    if (i < 2)
                    {
                        continue;
                    }
                    return -1;
                }
                catch (WebDAVException e)
                {
                    if (e.InnerException != null && e.InnerException is WebException)
                    {
                        WebException w = (WebException)e.InnerException;
                        if (w.Status == WebExceptionStatus.ProtocolError)
                        {
                            if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.NotFound)
                            {
                                return -2;
                            }
                            else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Forbidden)
                            {
                                return -5;
                            }
                            else if (((HttpWebResponse)w.Response).StatusCode == HttpStatusCode.Conflict)
                            {
                                return -3;
                            }
                            else if (((HttpWebResponse)w.Response).StatusCode == (HttpStatusCode)423)
                            {
                                return -32;
                            }
                            else
                            {
                                logger.Error(w, w);
                                return -1;
                            }
                        }
                        else
                        {
                            logger.Error(w, w);
                            return -1;
                        }
                    }
                    else
                    {
                        logger.Error(e, e);
                        return -1;
                    }
                }
                catch (Exception e)
                {
                    logger.Error("DeleteFile Error:" + path);
                    logger.Error(e, e);
                    return -1;
                }
                finally
                {
                    serverFolderCtl.Exit(GetParentPath(path), true, info.InfoId, 9);
                }
            }
            return -1;
        }

        /// <summary>
        /// Only records new creation and modification times on the context; the access time is
        /// ignored and MinValue means unchanged. CleanupFile later sends them to the server, or
        /// CloseFile applies them to a virtual-store item. The FILETIME split exists only for
        /// logging.
        /// </summary>
        public int SetFileTime(string filename, DateTime ctime, DateTime atime, DateTime mtime, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn("SetFileTime: Already Cleanuped. " + filename);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("SetFileTime Error:" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }
            else
            {
                logger.Error("SetFileTime Context Null:" + filename);
                return -1;
            }

            if (mtime != DateTime.MinValue)
            {
                context.ModifiedTime = mtime;
                logger.Info("SetFileTime@" + info.InfoId + "/P" + info.ProcessId + " ModifiedTime:" + mtime );
                // The 64-bit FILETIME is logged as high and low halves of 8 hex digits each, the
                // same format as GetFileInformation uses.
                System.Runtime.InteropServices.ComTypes.FILETIME ft = new System.Runtime.InteropServices.ComTypes.FILETIME();
                ft.dwHighDateTime = (Int32)(mtime.ToFileTime() >> 32);
                ft.dwLowDateTime = (Int32)(mtime.ToFileTime() & 0xFFFFFFFF);

                logger.Info("SetFileTime@" + ft.dwHighDateTime.ToString("X8") + "-" + ft.dwLowDateTime.ToString("X8"));
            }
            if (ctime != DateTime.MinValue)
            {
                context.CreatedTime = ctime;
                logger.Info("SetFileTime@" + info.InfoId + "/P" + info.ProcessId + " CreatedTime:" + ctime);
            }

            return 0;
        }

        /// <summary>
        /// Resizes the local copy. WriteMode is required. When a stream exists, the server content
        /// is pulled first if the stream is not active yet, then SetLength truncates or extends it,
        /// and the content is marked for upload at cleanup. Without a stream the call succeeds and
        /// changes nothing. caller names the Dokan callback in the log lines.
        /// </summary>
        protected int SetEndOfFileSub(string caller, string filename, long length, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn(caller + ": Already Cleanuped. " + filename);
                    }
                }
                catch (Exception e)
                {
                    logger.Error(caller + ":" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }
            else
            {
                logger.Error(caller + " Context Null:" + filename);
                return -1;
            }

            try
            {
                logger.Info(caller + "@" + info.InfoId + "/P" + info.ProcessId + "/length:" + length);

                if (!context.WriteMode)
                {
                    logger.Error(caller + ": Not Opened as Write Mode. " + filename + " " + context.Access);
                    return -5;
                }

                lock (context.StreamLock)
                {
                    if (context.FileStream != null)
                    {
                        string davFilename = FileNameToDAVFullPath(filename);

                        if (!context.StreamActive)
                        {
                            WriteToTempFile(filename, davFilename, context, info, info.InfoId);
                        }

                        // Truncating to 0 after loading the content still leaves ContentsUpdated
                        // set, so an empty file is uploaded at cleanup.
                        context.FileStream.SetLength(length);
                        context.ContentsUpdated = true;
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error(caller + ":" + filename);
                logger.Error(e, e);
                return -1;
            }

            return 0;
        }

        /// <summary>
        /// The end-of-file callback, passing its name for the log lines.
        /// </summary>
        public int SetEndOfFile(string filename, long length, Dokan.DokanFileInfo info)
        {
            return SetEndOfFileSub("SetEndOfFile", filename, length, info);
        }

        /// <summary>
        /// Allocation size is handled exactly like end of file, so setting an allocation also
        /// changes the file length.
        /// </summary>
        public int SetAllocationSize(string filename, long length, Dokan.DokanFileInfo info)
        {
            return SetEndOfFileSub("SetAllocationSize", filename, length, info);
        }

        /// <summary>
        /// A zero attr is a no-op. When ReadOnly, Hidden or System is present, Normal is removed,
        /// since Normal is valid only on its own. Virtual paths set the attributes on the local
        /// item. Otherwise only those three bits are kept on the context, and only when they
        /// differ: for example Archive|Hidden stores Hidden. The bit 0x4000000 asks for the cache
        /// entry to be dropped when the handle is cleaned up.
        /// </summary>
        public int SetFileAttributes(string filename, FileAttributes attr, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn("SetFileAttributes: Already Cleanuped. " + filename);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("SetFileAttributes Error:" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }
            else
            {
                logger.Error("SetFileAttributes Context Null:" + filename);
                return -1;
            }

            if (attr == 0) return 0;

            if ((attr & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System)) != 0)
            {
                attr = (attr & ~(FileAttributes.Normal));
            }

            if (context.Virtual)
            {
                if (Directory.Exists(virtualStoreCtl.GetVirtualPath(filename)))
                {
                    DirectoryInfo dirInfo = new DirectoryInfo(virtualStoreCtl.GetVirtualPath(filename));
                    dirInfo.Attributes = attr;
                }
                else
                {
                    FileInfo fileInfo = new FileInfo(virtualStoreCtl.GetVirtualPath(filename));
                    fileInfo.Attributes = attr;
                }
                return 0;
            }
            logger.Info("SetFileAttributes@" + info.InfoId + "/P" + info.ProcessId + " set to:" + attr);

            // Attributes are only written to the context when the three kept bits change, so a
            // request that differs only in other bits causes no property update at cleanup.
            if (((attr & (FileAttributes.ReadOnly| FileAttributes.Hidden | FileAttributes.System))) != ((context.Attributes & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System))))
            {
                context.Attributes = attr & (FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
            }

            if ((attr & (FileAttributes)0x4000000) != 0)
            {
                context.ClearCacheOnClose = true;
            }
            return 0;
        }

        /// <summary>
        /// Flushes the local stream to the temporary file only; nothing is sent to the server until
        /// CleanupFile uploads.
        /// </summary>
        public int FlushFileBuffers(string filename, Dokan.DokanFileInfo info)
        {
            TelbevioContext context = null;
            if (info.Context is TelbevioContext)
            {
                try
                {
                    context = (TelbevioContext)info.Context;
                    if (context.Cleanuped)
                    {
                        logger.Warn("FlushFileBuffers: Already Cleanuped. " + filename);
                    }
                }
                catch (Exception e)
                {
                    logger.Error("FlushFileBuffers Error:" + filename);
                    logger.Error(e, e);
                    return -1;
                }
            }
            else
            {
                logger.Error("FlushFileBuffers Context Null:" + filename);
                return -1;
            }

            try
            {
                if (!context.WriteMode)
                {
                    logger.Error("FlushFileBuffers: Not Opened as Write Mode.");
                    return 5;
                }
                lock (context.StreamLock)
                {
                    // A write-mode handle without a stream, such as a virtual store opened with no
                    // access, has nothing to flush and still succeeds.
                    if (context.FileStream != null)
                    {
                        context.FileStream.Flush();
                    }
                }
            }
            catch (Exception e)
            {
                logger.Error("FlushFileBuffers Error:" + filename);
                logger.Error(e, e);
                return -1;
            }
            return 0;
        }

        /// <summary>
        /// Shuts the mount down: the cache and lock controllers are disposed, the drive record is
        /// deleted, and the per-mount log repository is shut down. Must run after the last
        /// callback, because those controllers and the repository are not created again.
        /// </summary>
        public int Unmount(Dokan.DokanFileInfo info)
        {
            logger.Info("Unmount");

            cacheCtl.Dispose();
            lockCtl.Dispose();

            driveInf.Delete();

            // The repository is looked up by display name, the same name the constructor used, so
            // this shuts the repository this mount has been logging into.
            ILoggerRepository repo = LogManager.GetRepository(setting.DisplayName);
            repo.Shutdown();

            return 0;
        }
    }
}
