/*
 * Keeps a path-to-WriteFileInfo map of files that are open for writing, so that lookups and
 * GetChildren listings can see them. A caller can start a recording session by passing its own
 * dictionary to StartRecordUpdatedWriteFileInfo. That copies the current map into it and, until
 * EndRecordUpdatedWriteFileInfo, every Register and Rename also writes into it. Unregister does
 * not touch recorded dictionaries. All access goes through syncRoot.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Dokan;
using System.Reflection;
using log4net;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.TelbevioDisk.Container;

namespace ElriBex.Telbevio.TelbevioDisk.Control {
	public class WriteFileControler {
		public ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);
		protected object syncRoot = new object();
		protected Dictionary<string, WriteFileInfo> writeFileMap = new Dictionary<string, WriteFileInfo>();
		/// <summary>
		/// The keys are the callers' own dictionaries, compared by reference. The bool value only
		/// marks that a dictionary is present.
		/// </summary>
		protected Dictionary<Dictionary<string, WriteFileInfo>, bool> updatedRecordMap = new Dictionary<Dictionary<string, WriteFileInfo>, bool>();

		public WriteFileControler(string loggerName) {
			try {
				logger = LogManager.GetLogger(loggerName, MethodBase.GetCurrentMethod().DeclaringType.Name);
			} catch (Exception) {
				logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);
			}
		}

		public object SyncRoot {
			get { return syncRoot; }
		}

		public WriteFileInfo Get(string path) {
			lock (syncRoot) {
				WriteFileInfo info;
				if (writeFileMap.TryGetValue(path, out info)) {
					return info;
				}
				return null;
			}
		}
		public void Unregister(string path, ulong infoid) {
			lock (syncRoot) {
				logger.Debug("WriteFileControler Unregister@" + infoid + "/" + path);
				writeFileMap.Remove(path);
			}
		}

		/// <summary>
		/// The info is re-keyed and its FileName changed. Recorded dictionaries receive the newpath
		/// entry, but any oldpath entry in them stays.
		/// </summary>
		public void Rename(string oldpath, string newpath, string newname) {
			lock (syncRoot) {
				WriteFileInfo info = null;
				if (this.writeFileMap.TryGetValue(oldpath, out info)) {
					this.writeFileMap.Remove(oldpath);
					info.FileName = newname;
					this.writeFileMap[newpath] = info;
					logger.Debug("WriteFileControler Rename " + oldpath + " To " + newpath);
				}
				foreach (Dictionary<string, WriteFileInfo> map in this.updatedRecordMap.Keys) {
					map[newpath] = info;
				}
			}
		}

		public void Register(string path, WriteFileInfo info, ulong infoid) {
			lock (syncRoot) {
				logger.Debug("WriteFileControler Register@" + infoid + "/" + path);
				this.writeFileMap[path] = info;
				foreach (Dictionary<string, WriteFileInfo> map in this.updatedRecordMap.Keys) {
					map[path] = info;
				}
			}
		}

		/// <summary>
		/// Returns only direct children. For p "/a", with dir "/a/", "/a/b.txt" is returned and
		/// "/a/c/d.txt" is not. The path is computed before the lock, and the list is a new copy.
		/// </summary>
		public List<WriteFileInfo> GetChildren(string p) {
			string dir = WebDAVConnection.RemoveLastSlash(p) + "/";
			logger.Debug("GetChildren " + p);
			List<WriteFileInfo> children = new List<WriteFileInfo>();
			lock (syncRoot) {
				foreach (string key in this.writeFileMap.Keys) {
					if (key.StartsWith(dir)) {
						if (key.Substring(dir.Length).IndexOf("/") == -1) {     //サブディレクトリを含まない
							children.Add(this.writeFileMap[key]);
						}
					}
				}
			}
			return children;
		}

		/// <summary>
		/// The copy and the registration happen under one lock, so no Register can fall between
		/// them and be missed.
		/// </summary>
		public void StartRecordUpdatedWriteFileInfo(Dictionary<string, WriteFileInfo> updateMap) {
			lock (syncRoot) {
				foreach (string key in this.writeFileMap.Keys) {
					WriteFileInfo info = this.writeFileMap[key];
					updateMap[key] = info;
				}
				updatedRecordMap[updateMap] = true;
			}
		}
		public void EndRecordUpdatedWriteFileInfo(Dictionary<string, WriteFileInfo> updateMap) {
			lock (syncRoot) {
				updatedRecordMap.Remove(updateMap);
			}
		}
		public void Debug(StreamWriter sw) {
			lock (syncRoot) {
				sw.WriteLine("[WriteFileInfo]");
				foreach (string name in writeFileMap.Keys) {
					WriteFileInfo writeFileInfo = writeFileMap[name];
					sw.WriteLine(name + ":" + writeFileInfo);
				}
				sw.WriteLine("[UpdatedRecordMap]");
				foreach (Dictionary<string, WriteFileInfo> map in updatedRecordMap.Keys) {
					sw.WriteLine("----");
					foreach (string name in map.Keys) {
						WriteFileInfo writeFileInfo = map[name];
						sw.WriteLine(name + ":" + writeFileInfo);
					}
				}
			}
		}

	}

	/// <summary>
	/// Only FileName can change. Size, times, DeleteOnClose and Attributes are read from the
	/// SharedObject each time they are accessed, so they follow that object's current state.
	/// </summary>
	public class WriteFileInfo {
		protected string fileName;
		protected string firstProcess;

		protected SharedObject sharedObject;

		public string FileName {
			get { return fileName; }
			set { fileName = value; }
		}

		public SharedObject SharedObject {
			get { return sharedObject; }
		}

		public string FirstProcess {
			get { return firstProcess; }
		}

		public long Size {
			get { return sharedObject.FileSize; }
		}

		public DateTime CreatedTime {
			get { return sharedObject.CreatedTime; }
		}

		public DateTime ModifiedTime {
			get { return sharedObject.ModifiedTime; }
		}

		public bool DeleteOnClose {
			get { return sharedObject.DeleteOnClose; }
		}

		public FileAttributes Attributes {
			get {
				return sharedObject.Attributes;
			}
		}

		public WriteFileInfo(string fileName, string firstProcess, SharedObject sharedObject) {
			this.fileName = fileName;
			this.firstProcess = firstProcess;
			this.sharedObject = sharedObject;
		}

		public override string ToString() {
			return "Name:" + fileName + "/Size:" + sharedObject.FileSize + "/CreatedTime:" + sharedObject.CreatedTime + "/ModifiedTime:" + sharedObject.ModifiedTime + "/DeleteOnClose:" + sharedObject.DeleteOnClose + "/Attributes:" + sharedObject.Attributes;
		}
	}
}
