/*
 * Holds the state shared by every handle open on the same file: the local working stream and its
 * path, attributes, server timestamps, MD5, lock information and publication data. streamLock
 * guards the stream and path, so FileSize, CloseStream and DisposeStream do not race each other.
 * openedCount starts at 1 for the creating handle, Add and Release move it, and Release never
 * takes it below zero.
 */
using System;
using System.IO;
using System.Text;

using ElriBex.Telbevio.Connection.Container;

namespace ElriBex.Telbevio.TelbevioDisk.Container
{
	/// <summary>
	/// 同じファイルに対する複数アプリケーションからの操作を実現するためのファイルストリームコンテナ
	/// </summary>
	public class SharedObject
	{
		/// <summary>
		/// ファイルストリーム
		/// </summary>
		protected FileStream fileStream;
		public string LocalPath { get { return localPath; } set { localPath = value; } }
		protected string localPath;
		public FileStream FileStream { get { return fileStream; } set { fileStream = value; } }
		public Object StreamLock { get { return streamLock; } }
		protected Object streamLock = new Object();

		/// <summary>
		/// ファイル属性
		/// </summary>
		protected FileAttributes attributes = FileAttributes.Normal;
		/// <summary>
		/// A directory reports the Directory flag as well. Normal is replaced rather than combined,
		/// because Normal is valid only on its own: Normal becomes Directory, while ReadOnly
		/// becomes ReadOnly | Directory.
		/// </summary>
		public FileAttributes Attributes
		{
			get
			{
				if (isDirectory)
				{
					if (attributes == FileAttributes.Normal)
					{
						return FileAttributes.Directory;
					}
					return attributes | FileAttributes.Directory;
				}
				return attributes;
			}
			set { attributes = value; }
		}

		/// <summary>
		/// ディレクトリか
		/// </summary>
		protected bool isDirectory;
		public bool IsDirectory { get { return isDirectory; } set { isDirectory = value; } }

		/// <summary>
		/// ストリームが開かれているか
		/// </summary>
		protected bool streamActive;
		public bool StreamActive { get { return streamActive; } set { streamActive = value; } }

		/// <summary>
		/// サーバに存在するか
		/// </summary>
		protected bool existsOnServer;
		public bool ExistsOnServer { get { return existsOnServer; } set { existsOnServer = value; } }

		/// <summary>
		/// 読み取り専用か
		/// </summary>
		protected bool serverFolderReadOnly;
		public bool ServerFolderReadOnly { get { return serverFolderReadOnly; } set { serverFolderReadOnly = value; } }

		/// <summary>
		/// 内容を更新したコンテキスト
		/// </summary>
		protected TelbevioContext contentsUpdater;
		public TelbevioContext ContentsUpdater { get { return contentsUpdater; } set { contentsUpdater = value; } }

		/// <summary>
		/// クローズ時削除か
		/// </summary>
		protected bool deleteOnClose;
		public bool DeleteOnClose { get { return deleteOnClose; } set { deleteOnClose = value; } }

		/// <summary>
		/// 仮想PublicDiskか
		/// </summary>
		protected bool virtualStore;
		public bool Virtual { get { return virtualStore; } set { virtualStore = value; } }

		/// <summary>
		/// サーバ上のファイルの作成日時
		/// </summary>
		protected DateTime createdTime = DateTime.MinValue;
		public DateTime CreatedTime { get { return createdTime; } set { createdTime = value; } }
		
		/// <summary>
		/// サーバ上のファイルの最終更新日時
		/// </summary>
		protected DateTime modifiedTime = DateTime.MinValue;
		public DateTime ModifiedTime { get { return modifiedTime; } set { modifiedTime = value; } }

		/// <summary>
		/// サーバ上のファイルのMD5値
		/// </summary>
		protected string md5 = "";
		public string MD5 { get { return md5; } set { md5 = value; } }

		/// <summary>
		/// 初期化時点のファイルサイズ
		/// </summary>
		protected long initialFileSize;

		/// <summary>
		/// ファイルサイズ
		/// </summary>
		public long FileSize
		{
			get
			{
				// While a stream is active, the size is the live length of the local copy, so
				// writes show at once; otherwise it is the size given at construction or recorded
				// by DisposeStream.
				lock (streamLock)
				{
					if (streamActive && fileStream != null)
					{
						return fileStream.Length;
					}
					return initialFileSize;
				}
			}
		}

		/// <summary>
		/// ファイルロック情報
		/// </summary>
		protected ExtendLockDiscovery lockDiscovery;
		public ExtendLockDiscovery LockDiscovery { get { return lockDiscovery; } set { lockDiscovery = value; } }

		/// <summary>
		/// 参照カウント
		/// </summary>
		protected int openedCount = 1;
		/// <summary>
		/// Starts at 1 because the constructing context holds the first reference.
		/// </summary>
		public int OpenedCount { get { return openedCount; } }


		/// <summary>
		/// Webアドレス
		/// </summary>
		protected string publicAddress;
		public string PublicAddress { get { return publicAddress; } set { publicAddress = value; } }

		/// <summary>
		/// Web公開されているか
		/// </summary>
		protected bool isWebDelivery;
		public bool IsWebDelivery { get { return isWebDelivery; } set { isWebDelivery = value; } }
		
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="initialFileSize">ファイルサイズ</param>
		public SharedObject(long initialFileSize)
		{
			this.initialFileSize = initialFileSize;
		}

		/// <summary>
		/// 参照カウンタ加算
		/// </summary>
		/// <returns>なし</returns>
		public void Add()
		{
			openedCount++;
		}

		/// <summary>
		/// 参照カウンタ減算
		/// </summary>
		public void Release()
		{
			if (openedCount > 0)
			{
				openedCount--;
			}
		}

		public override string ToString()
		{
			StringBuilder builder = new StringBuilder();
			return builder.ToString();
		}

		/// <summary>
		/// ストリームをクローズする
		/// </summary>
		public void CloseStream()
		{
			lock (streamLock)
			{
				// The stream is closed only when both path and stream are set, but the fields are
				// cleared and the stream marked inactive in every case.
				if (localPath != null && fileStream != null)
				{
					fileStream.Close();
				}
				localPath = null;
				fileStream = null;
				streamActive = false;
			}
		}

		/// <summary>
		/// ストリームをクローズしファイルを削除する
		/// </summary>
		public void DisposeStream()
		{
			lock (streamLock)
			{
				if (localPath != null && fileStream != null)
				{
					fileStream.Close();
					FileInfo finfo = new FileInfo(localPath);
					// The length is saved before the local file is deleted, so FileSize keeps
					// reporting it once the stream is gone.
					initialFileSize = finfo.Length;
					finfo.Delete();
				}
				localPath = null;
				fileStream = null;
				streamActive = false;
			}
		}
	}
}
