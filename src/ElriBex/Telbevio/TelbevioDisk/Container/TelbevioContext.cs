/*
 * Per-open state for one application's handle on a file: access, share mode, open mode, options,
 * process name, and flags for what this handle changed. Everything about the file itself lives in
 * a SharedObject that other handles may share, and most properties simply pass through to it. The
 * constructor taking a SharedObject joins it and raises its count; the constructor taking a size
 * creates a new one that already counts this handle; Dispose releases that reference once.
 * ContentsUpdated records this handle as the shared object's updater, and
 * SetContentUpdaterAttributeUpdated and SetContentUpdaterTimeUpdated later forward flags to that
 * handle.
 */
using System;
using System.IO;
using System.Text;

using ElriBex.Telbevio.Connection.Container;

namespace ElriBex.Telbevio.TelbevioDisk.Container
{
	/// <summary>
	/// ファイルを開いたアプリケーションごとのコンテキスト
	/// </summary>
	public class TelbevioContext : IDisposable
	{
		/// <summary>
		/// アクセス種別
		/// </summary>
		private Dokan.FileAccessEx access;
		public Dokan.FileAccessEx Access { get { return access; } set { access = value; } }

		/// <summary>
		/// 共有モード
		/// </summary>
		private FileShare share;
		public FileShare Share { get { return share; } set { share = value; } }

		/// <summary>
		/// オープンモード
		/// </summary>
		private FileMode fileMode = FileMode.Open;
		public FileMode FileMode { get { return fileMode; } set { fileMode = value; } }

		/// <summary>
		/// オプション
		/// </summary>
		private FileOptions options;
		public FileOptions Options { get { return options; } set { options = value; } }

		/// <summary>
		/// クリーンアップ済みか
		/// </summary>
		private bool cleanuped;
		public bool Cleanuped { get { return cleanuped; } set { cleanuped = value; } }

		/// <summary>
		/// 書き込みモードか
		/// </summary>
		private bool writeMode;
		public bool WriteMode { get { return writeMode; } set { writeMode = value; } }

		/// <summary>
		/// ロックされているか
		/// </summary>
		private bool locked;
		public bool Locked { get { return locked; } set { locked = value; } }

		/// <summary>
		/// 日時が更新されたか
		/// </summary>
		private bool timeUpdated;
		public bool TimeUpdated { get { return timeUpdated; } set { timeUpdated = value; } }

		/// <summary>
		/// 内容が更新されたか
		/// </summary>
		private bool contentsUpdated;

		/// <summary>
		/// 属性が更新されたか
		/// </summary>
		private bool attributeUpdated;
		public bool AttributeUpdated { get { return attributeUpdated; } set { attributeUpdated = value; } }

		/// <summary>
		/// クローズ時にキャッシュを削除するか
		/// </summary>
		private bool clearCacheOnClose;
		public bool ClearCacheOnClose { get { return clearCacheOnClose; } set { clearCacheOnClose = value; } }

		/// <summary>
		/// プロセス名
		/// </summary>
		private string processName = "";
		public string ProcessName { get { return processName; } set { processName = value; } }

		/// <summary>
		/// 共有オブジェクト
		/// </summary>
		protected SharedObject sharedObject;
		public SharedObject SharedObject { get { return sharedObject; } }

		public string LocalPath { get { return sharedObject.LocalPath; } }
		public FileStream FileStream { get { return sharedObject.FileStream; } }
		public object StreamLock { get { return sharedObject.StreamLock; } }
		public bool IsDirectory { get { return sharedObject.IsDirectory; } set { sharedObject.IsDirectory = value; } }

		public FileAttributes Attributes
		{
			get { return sharedObject.Attributes; }
			set
			{
				sharedObject.Attributes = value;
				// Setting attributes through the handle marks it as changed, even when the value
				// is the same.
				attributeUpdated = true;
			}
		}

		public bool DeleteOnClose { get { return sharedObject.DeleteOnClose; } set { sharedObject.DeleteOnClose = value; } }
		public bool Virtual { get { return sharedObject.Virtual; } set { sharedObject.Virtual = value; } }

		public bool ContentsUpdated
		{
			get
			{
				// A handle not in write mode always reports no content change, whatever was set.
				if (!writeMode)
				{
					return false;
				}
				return contentsUpdated;
			}
			set
			{
				contentsUpdated = value;
				if (contentsUpdated)
				{
					// Setting true marks the shared stream active and makes this handle the
					// updater; setting false undoes neither.
					sharedObject.StreamActive = true;
					sharedObject.ContentsUpdater = this;
				}
			}
		}

		public bool StreamActive { get { return sharedObject.StreamActive; } }
		public bool ExistsOnServer { get { return sharedObject.ExistsOnServer; } set { sharedObject.ExistsOnServer = value; } }
		public bool ServerFolderReadOnly { get { return sharedObject.ServerFolderReadOnly; } set { sharedObject.ServerFolderReadOnly = value; } }

		public DateTime CreatedTime
		{
			get { return sharedObject.CreatedTime; }
			set
			{
				// Any assignment marks the time as changed, even when the value is the same.
				timeUpdated = true;
				sharedObject.CreatedTime = value;
			}
		}

		public DateTime ModifiedTime
		{
			get { return sharedObject.ModifiedTime; }
			set
			{
				timeUpdated = true;
				sharedObject.ModifiedTime = value;
			}
		}

		public string MD5 { get { return sharedObject.MD5; } set { sharedObject.MD5 = value; } }
		public long FileSize { get { return sharedObject.FileSize; } }
		public ExtendLockDiscovery LockDiscovery { get { return sharedObject.LockDiscovery; } set { sharedObject.LockDiscovery = value; } }

		/// <summary>
		/// 既存の共有オブジェクトを参照するコンストラクタ
		/// </summary>
		public TelbevioContext(SharedObject sharedObject, string processName, Dokan.FileAccessEx access, FileShare share, FileMode mode, FileOptions options)
		{
			this.sharedObject = sharedObject;
			this.processName = processName;
			this.access = access;
			this.share = share;
			fileMode = mode;
			this.options = options;
			// Joining an existing shared object adds one reference, which Dispose later releases.
			sharedObject.Add();
		}

		/// <summary>
		/// 共有オブジェクトを新規作成するコンストラクタ
		/// </summary>
		public TelbevioContext(long initialFileSize, string processName, Dokan.FileAccessEx access, FileShare share, FileMode mode, FileOptions options)
		{
			// The new shared object starts its count at 1, so no Add is needed here.
			sharedObject = new SharedObject(initialFileSize);
			this.access = access;
			this.share = share;
			fileMode = mode;
			this.options = options;
			this.processName = processName;
		}

		/// <summary>
		/// サーバリソースからコンテキストを作成する
		/// </summary>
		public static TelbevioContext newInstance(Common.WebDAVResource resource, string processName, Dokan.FileAccessEx access, FileShare share, FileMode mode, FileOptions options)
		{
			TelbevioContext context = new TelbevioContext(resource.FileSize, processName, access, share, mode, options);
			DateTime created = DateTime.MinValue;
			DateTime modified = DateTime.MinValue;
			// A date that fails to parse is left as DateTime.MinValue.
			DateTime.TryParse(resource.FileCreationDate, out created);
			DateTime.TryParse(resource.FileLastModified, out modified);
			// SetTime writes straight to the shared object, so timeUpdated stays false for values
			// loaded from the server.
			context.SetTime(created, modified);
			context.LockDiscovery = resource.LockDiscovery;
			context.MD5 = resource.MD5;
			context.IsDirectory = resource.ContentType == Common.WebDAVResource.DAVContentType.COLLECTION;
			// Written on the shared object directly, not through the Attributes property, so
			// attributeUpdated is not set by the initial load.
			context.sharedObject.Attributes = resource.Attributes;
			context.sharedObject.ServerFolderReadOnly = resource.ServerFolderReadOnly;
			context.sharedObject.PublicAddress = resource.WebPublicAddress;
			context.sharedObject.IsWebDelivery = resource.IsWebDelivery;
			return context;
		}

		/// <summary>
		/// 作成日時と更新日時を設定する
		/// </summary>
		public void SetTime(DateTime createdTime, DateTime modifiedTime)
		{
			if (sharedObject != null)
			{
				sharedObject.CreatedTime = createdTime;
				sharedObject.ModifiedTime = modifiedTime;
			}
		}

		/// <summary>
		/// ストリームを設定する
		/// </summary>
		public void SetStream(string localPath, FileStream stream)
		{
			if (sharedObject != null)
			{
				// Path and stream are swapped together under the shared lock; StreamActive is left
				// unchanged.
				lock (sharedObject.StreamLock)
				{
					sharedObject.LocalPath = localPath;
					sharedObject.FileStream = stream;
				}
			}
		}

		/// <summary>
		/// ストリームをクローズしファイルを削除する
		/// </summary>
		public void DisposeStream()
		{
			// Closes the local copy and deletes it, keeping its last size in the shared object.
			sharedObject.DisposeStream();
		}

		/// <summary>
		/// ストリームをクローズする
		/// </summary>
		public void CloseStream()
		{
			if (sharedObject != null)
			{
				sharedObject.CloseStream();
			}
		}

		/// <summary>
		/// 内容を更新したコンテキストに属性更新を通知する
		/// </summary>
		public void SetContentUpdaterAttributeUpdated()
		{
			if (sharedObject != null && sharedObject.ContentsUpdater != null)
			{
				// The updater may be another handle on the same file, so it sees the change when
				// it is itself closed.
				sharedObject.ContentsUpdater.AttributeUpdated = true;
			}
		}

		/// <summary>
		/// 内容を更新したコンテキストに日時更新を通知する
		/// </summary>
		public void SetContentUpdaterTimeUpdated()
		{
			if (sharedObject != null && sharedObject.ContentsUpdater != null)
			{
				sharedObject.ContentsUpdater.TimeUpdated = true;
			}
		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			builder.Append("LocalPath[" + (sharedObject != null ? sharedObject.LocalPath : "SharedObject is null") + "]");
			builder.Append("Options[" + Options.ToString() + "]");
			builder.Append("FileMode[" + FileMode.ToString() + "]");
			builder.Append("Access[" + Access.ToString() + "]");
			builder.Append("Process[" + processName + "]");
			return builder.ToString();
		}

		public void Dispose()
		{
			if (sharedObject != null)
			{
				sharedObject.Release();
				// Clearing the reference makes a second Dispose a no-op instead of a second
				// release.
				sharedObject = null;
			}
		}
	}
}
