/*
 * Maps drive paths onto a per-drive folder under the application data directory, for names that
 * are not among the server's real top-level folders. RegisterTopFolders records which top-level
 * names are real; IsVirtualPath, when enabled, treats any path whose first component is not one of
 * those as local. GetVirtualPath builds the local path, and AddChildren adds the local folder's
 * entries to a directory listing. topFolders is read and replaced only under syncRoot.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections;
using System.Collections.Generic;

using log4net;

namespace ElriBex.Telbevio.TelbevioDisk.Control
{
	/// <summary>
	/// 仮想PublicDiskを制御するためのクラス
	/// </summary>
	public class VirtualStoreControler
	{
		public ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);

		/// <summary>
		/// 仮想PublicDiskのキャッシュパス
		/// </summary>
		protected string storePath;

		/// <summary>
		/// 仮想PublicDiskが有効か
		/// </summary>
		protected bool enable;
		public bool Enable
		{
			get { return enable; }
			set { enable = value;}
		}

		/// <summary>
		/// 排他アクセスのためのオブジェクト
		/// </summary>
		protected object syncRoot = new Object();

		/// <summary>
		/// publicDisk直下のフォルダリスト
		/// </summary>
		protected Dictionary<string, bool> topFolders = new Dictionary<string, bool>();

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public VirtualStoreControler(string driveLetter, string loggerName)
		{
			try
			{
				// Uses the named logger repository, falling back to the default repository if that
				// lookup throws.
				logger = LogManager.GetLogger(loggerName, MethodBase.GetCurrentMethod().DeclaringType.Name);
			}
			catch (Exception)
			{
				logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);
			}

			// Example: drive letter "X" gives ApplicationDataDir + "VirtualStore\X"; the folder is
			// created if it is missing.
			storePath = Common.Constants.ApplicationDataDir + @"VirtualStore\" + driveLetter;
			if (!Directory.Exists(storePath))
			{
				Directory.CreateDirectory(storePath);
			}
		}

		/// <summary>
		/// 排他アクセスに使用するロックオブジェクトを取得します。
		/// </summary>
		public object SyncRoot
		{
			get { return syncRoot; }
		}

		/// <summary>
		/// 仮想PublicDiskのキャッシュファイルパスを取得する
		/// </summary>
		/// <param name="filename">ファイル名</param>
		/// <returns>キャッシュファイルパス</returns>
		public string GetVirtualPath(string filename)
		{
			if (filename.EndsWith("\\"))
			{
				// Names start with a backslash, so they are appended without a separator: "\docs\"
				// becomes storePath + "\docs".
				filename = filename.Substring(0, filename.Length - 1);
			}
			return storePath + filename;
		}

		/// <summary>
		/// ファイルが仮想PublicDiskのキャッシュか
		/// </summary>
		/// <param name="filename">ファイル名</param>
		/// <returns>仮想PublicDiskのキャッシュか</returns>
		public bool IsVirtualPath(string filename)
		{
			if (!enable)
			{
				return false;
			}
			// "\docs\a.txt" splits into "", "docs", "a.txt", so parts[1] is the top-level folder;
			// the root "\" yields an empty second part and is never virtual.
			string[] parts = filename.Split(new char[] { '\\' });
			if (parts.Length < 2 || parts[1].Length == 0)
			{
				return false;
			}

			lock (syncRoot)
			{
				if (!topFolders.ContainsKey(parts[1]))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// 仮想ファイルディレクトリを登録
		/// </summary>
		/// <param name="folders">フォルダリスト</param>
		/// <returns>なし</returns>
		public void RegisterTopFolders(Dictionary<string, FileType> folders)
		{
			lock (syncRoot)
			{
				// The set is replaced wholesale, and only entries marked FileType.Real are kept.
				topFolders.Clear();
				foreach (string key in folders.Keys)
				{
					if (folders[key] == FileType.Real)
					{
						topFolders[key] = true;
					}
				}
			}
		}

		/// <summary>
		/// 仮想サーバファイル一覧に配下のファイルを追加する
		/// </summary>
		/// <param name="filename">親ディレクトリ名</param>
		/// <param name="files">配下のファイルを追加するリストオブジェクト</param>
		/// <param name="addedfiles">追加した配下ファイルを登録するリストオブジェクト</param>
		/// <returns>なし</returns>
		public void AddChildren(string filename, ArrayList files, Dictionary<string, FileType> addedfiles)
		{
			// Directories are listed first with length 0, then files with their real length;
			// addedfiles is keyed by full local path, not by entry name.
			string[] children = Directory.GetDirectories(GetVirtualPath(filename));
			foreach (string virtfullpath in children)
			{
				Dokan.FileInformation file = new Dokan.FileInformation();
				DirectoryInfo dir = new DirectoryInfo(virtfullpath);
				file.FileName = Path.GetFileName(virtfullpath);
				file.Attributes = dir.Attributes;
				file.CreationTime = dir.CreationTime;
				file.LastWriteTime = dir.LastWriteTime;
				file.LastAccessTime = dir.LastAccessTime;
				file.Length = 0;
				logger.Debug("FindFiles VirtualStore:" + file.FileName);
				files.Add(file);
				addedfiles[virtfullpath] = FileType.Virtual;
			}
			children = Directory.GetFiles(GetVirtualPath(filename));
			foreach (string virtfullpath in children)
			{
				Dokan.FileInformation file = new Dokan.FileInformation();
				FileInfo fileInfo = new FileInfo(virtfullpath);
				file.FileName = Path.GetFileName(virtfullpath);
				file.Attributes = fileInfo.Attributes;
				file.CreationTime = fileInfo.CreationTime;
				file.LastWriteTime = fileInfo.LastWriteTime;
				file.LastAccessTime = fileInfo.LastAccessTime;
				file.Length = fileInfo.Length;
				logger.Debug("FindFiles VirtualStore:" + file.FileName);
				files.Add(file);
				addedfiles[virtfullpath] = FileType.Virtual;
			}
		}
	}
}
