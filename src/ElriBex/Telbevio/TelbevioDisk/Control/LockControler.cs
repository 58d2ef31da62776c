/*
 * Tracks file locks on the mounted drive per path and mirrors them as WebDAV locks on the server.
 * Each path has one LockInfo in lockMap that counts local lock holders. Lock increments that
 * count. When a path's first lock has no existing server lock, Lock puts the LockInfo into a queue
 * ordered by ModifiedDate. A background thread takes due entries from the front of the queue,
 * takes or renews the server lock while holding OperateControler's Enter/Exit for that path, and
 * requeues the entry for the next renewal. Unlock decrements the count and, at zero, releases the
 * server lock and drops the entry. IsLocked decides whether a new open conflicts, first against
 * the local entry and then against the server's lock discovery. Every shared collection is guarded
 * by syncRoot, which SyncRoot exposes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using Dokan;
using log4net;
using System.Reflection;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.Connection.Container;
using ElriBex.Telbevio.TelbevioDisk.Common;
using ElriBex.Telbevio.Connection.Exceptions;
using ElriBex.Common.Resource;
using ElriBex.Telbevio.TelbevioDisk.Launcher;

namespace ElriBex.Telbevio.TelbevioDisk.Control {
	public class LockControler {
		public ILog logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);
		protected WebDAVConnection con;
		protected string driveLetter;
		protected OperateControler operate;

		/// <summary>
		/// Because this is 1, the loop in IsLocked runs exactly once.
		/// </summary>
		protected const int RETRY_COUNT = 1;

		/// <summary>
		/// Cleared by Dispose. The background thread reads it only at the top of each outer pass,
		/// so it stops after finishing its current pass.
		/// </summary>
		protected bool loop = true;
		/// <summary>
		/// Holds one entry per path from the first Lock until Unlock runs to its end. An entry can
		/// stay here with a count of zero when Unlock returns early.
		/// </summary>
		protected Dictionary<string, LockInfo> lockMap = new Dictionary<string, LockInfo>();
		/// <summary>
		/// Kept sorted by ascending ModifiedDate by AddQueue, so the front entry is always the next
		/// one due for a server lock or renewal.
		/// </summary>
		protected LinkedList<LockInfo> queue = new LinkedList<LockInfo>();
		/// <summary>
		/// Paths whose server lock is currently held. Dispose uses this to know what to release on
		/// shutdown.
		/// </summary>
		protected Dictionary<string, bool> serverlockMap = new Dictionary<string, bool>();
		protected object syncRoot = new object();

		/// <summary>
		/// The background thread starts here and keeps running until Dispose clears loop.
		/// </summary>
		public LockControler(WebDAVConnection con, OperateControler operate, string driveLetter, string loggerName) {
			// If a logger cannot be obtained under loggerName, this falls back to the class-named
			// logger.
			try {
				logger = LogManager.GetLogger(loggerName, MethodBase.GetCurrentMethod().DeclaringType.Name);
			} catch (Exception) {
				logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);
			}
			this.con = con;
			this.driveLetter = driveLetter;
			this.operate = operate;
			Thread t = new System.Threading.Thread(FileLockThread);
			t.Name = "LockControlerFileLockThread";
			t.SetApartmentState(ApartmentState.MTA);
			t.Start();
		}

		public object SyncRoot {
			get { return syncRoot; }
		}

		/// <summary>
		/// Every 100 ms it processes all due queue entries. An entry is handled outside syncRoot so
		/// that the server call does not block Lock, Unlock or IsLocked.
		/// </summary>
		protected void FileLockThread() {
			while (loop) {
				System.Threading.Thread.Sleep(100);
				LockInfo info = null;
				String path = null;
				// Inner loop: it stops at an empty queue or at the first entry that is not yet
				// due. Because the queue is sorted, nothing after that entry is due either.
				while (true) {
					int timeOutSeconds, localTimeoutSeconds;
					lock (syncRoot) {
						if (queue.Count == 0) {
							break;
						}
						info = queue.First.Value;
						// An entry is due once more than 3 seconds have passed since ModifiedDate.
						// A fresh Lock sets ModifiedDate to now, so the first server lock comes
						// about 3 s after the open. A renewal sets it to now+297 s, so with the
						// default 360 s timeout the next renewal comes at about 300 s, roughly 60
						// s before expiry.
						if (DateTime.Now.Ticks - info.ModifiedDate.Ticks <= 3 * TimeSpan.TicksPerSecond) {
							break;
						}
						// The entry leaves the queue before the server call. It is put back only
						// after a successful FileLock, so after a final failure it is no longer
						// renewed.
						queue.RemoveFirst();
						if (info.Count == 0) {
							continue; //Unlock後これに到達するやつがある
						}
						path = info.Path;
					}

					// Timeouts grow with backlog in steps of 60 queued entries, using integer
					// division. Count 0: 360 s server, 297 s local. Count 59: the same. Count 120:
					// 360+2*120=600 s server, 600-(63+60)=477 s local.
					timeOutSeconds = 360 + this.queue.Count / 60 * 120;
					localTimeoutSeconds = timeOutSeconds - (63 + queue.Count / 60 * 30);
					// Up to three attempts. Connection-type errors retry and show a tooltip only
					// on the third failure. LockDiscoveryNullException clears the stored discovery
					// and uses one attempt, so the next try requests a new lock instead of a
					// refresh.
					for (int retry = 0; retry < 3; retry++) {
						try {
							// Enter serializes this path with other operations routed through
							// OperateControler. The finally block calls Exit after every attempt,
							// including those that break or continue.
							operate.Enter(path, 0);
							// A file closed while this waited for the path was unlocked with no server
							// lock to release, so none is taken for it.
							lock (syncRoot) {
								if (info.Count == 0) {
									break;
								}
							}
							logger.Info("File Lock Server:" + info.Path + " " + info.Count + "@" + info.GetHashCode());
							LockDiscovery lockDiscovery = null;
							// When a server lock is already held, its discovery is passed so the
							// existing lock is refreshed. Otherwise a new lock is requested. A
							// shared lock is requested only when LockScope is Shared.
							con.FileLock(info.Path, timeOutSeconds, info.LockScope == LockScope.Shared, info.FileAccessMode, info.FileShareMode, info.ServerLock ? info.LockDiscovery : null, out lockDiscovery);
							lock (syncRoot) {
								// The ServerLock setter also clears LockedAnotherServer.
								info.ServerLock = true;
								info.LockDiscovery = lockDiscovery;
								serverlockMap[info.Path] = true;
								info.ModifiedDate = System.DateTime.Now.AddSeconds(localTimeoutSeconds);
								// Requeued by its new ModifiedDate so it comes up again for
								// renewal.
								AddQueue(info);

								if (info.LockDiscovery != null && info.LockDiscovery.LockToken != null) {
									logger.Debug("LockToken:" + info.LockDiscovery.LockToken);
								}
							}
							break;
						} catch (UnauthorizedException) {
							logger.Warn("File Lock Server UnauthorizedException:" + info.Path + " " + info.Count);
							if (retry < 2) continue;//リトライ
							TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(LockControler), 1), driveLetter), ResourceMessage.GetMessage(typeof(LockControler), 2), ToolTipIcon.Error, logger);
							break;
						} catch (ConnectFailureException) {
							logger.Warn("File Lock Server ConnectFailureException:" + info.Path + " " + info.Count);
							if (retry < 2) continue; //リトライ
							TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(LockControler), 1), driveLetter), ResourceMessage.GetMessage(typeof(LockControler), 2), ToolTipIcon.Error, logger);
							break;
						} catch (KeepAliveFailureException) {  //本来ありえない
							logger.Warn("File Lock Server KeepAliveFailureException:" + info.Path + " " + info.Count);
							if (retry < 2) continue; //リトライ
							TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(LockControler), 1), driveLetter), ResourceMessage.GetMessage(typeof(LockControler), 2), ToolTipIcon.Error, logger);
							break;
						} catch (InternalServerErrorException) { //本来ありえない
							logger.Warn("File Lock Server Internal Server Error " + info.Path + " " + info.Count);
							if (retry < 2) continue; //リトライ
							TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(LockControler), 3), driveLetter), ResourceMessage.GetMessage(typeof(LockControler), 2), ToolTipIcon.Error, logger);
							break;
						} catch (LockDiscoveryNullException) {
							logger.Warn("File Lock Server LockDiscovery is null:" + info.Path + " " + info.Count);
							info.LockDiscovery = null;
							continue;
						} catch (WebDAVMethodException ex) {
							// Status 423 (Locked) means another party holds the lock. Setting
							// LockedAnotherServer also clears ServerLock and ProcessID, so Unlock
							// will not try to release a lock it does not own.
							if (ex.StatusCode == (System.Net.HttpStatusCode)423) {
								TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(LockControler), 4), Path.GetFileName(info.Path)), ResourceMessage.GetMessage(typeof(LockControler), 5), ToolTipIcon.Error, logger);
								info.LockedAnotherServer = true;
							} else {
								TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(LockControler), 6), ex.StatusCode, driveLetter), ResourceMessage.GetMessage(typeof(LockControler), 7), ToolTipIcon.Error, logger);
							}
							logger.Error("File Lock Server:" + info.Path + " " + ex.Message);
							break;
						} catch (Exception ex) {
							TelbevioDiskForm.ShowToolTip(String.Format(ResourceMessage.GetMessage(typeof(LockControler), 8), driveLetter), ResourceMessage.GetMessage(typeof(LockControler), 7), ToolTipIcon.Error, logger);
							logger.Error("File Lock Server:" + info.Path);
							logger.Error(ex, ex);
							break;
						} finally {
							operate.Exit(path, true, 0, 301);
						}
					}
				}
			}
		}
		/// <summary>
		/// Returns the live LockInfo that is shared with the background thread, or null when the
		/// path has no entry.
		/// </summary>
		public LockInfo GetLockInfo(string path) {
			lock (syncRoot) {
				LockInfo info = null;
				lockMap.TryGetValue(path, out info);
				return info;
			}
		}

		/// <summary>
		/// Returns true when the requested open conflicts with a lock. A local shared lock whose
		/// share mode includes Read admits only a GenericRead whose own share flags cover the
		/// lock's access. For example, a lock with access Write admits GenericRead with
		/// FileShare.ReadWrite but not with FileShare.Read. A local exclusive lock always rejects
		/// and sets maybeCacheUpdated. Only when there is no local lock is serverLockDiscovery
		/// consulted.
		/// </summary>
		public bool IsLocked(ExtendLockDiscovery serverLockDiscovery, string path, FileAccessEx access, FileShare share, ulong infoId, out bool maybeCacheUpdated) {
			bool result = false;
			LockInfo info = null;
			maybeCacheUpdated = false;

			for(int count = 0; count<RETRY_COUNT; count++) {
				bool needServer = false;
				lock (syncRoot) {
					if (lockMap.TryGetValue(path, out info) && info.IsLocked) {
						if (info != null && info.LockScope == LockScope.Shared && (info.FileShareMode & LockFileShare.Read) != 0) {
							switch (info.FileAccessMode) {
								case LockFileAccess.Read:
									if (access == FileAccessEx.GenericRead && (share & FileShare.Read) != 0) {
										logger.Info("Is Locked (shared, read)@" + infoId + "/" + result.ToString() + " Scope:" + (info != null ? info.LockScope.ToString() : "Null") + " Access:" + access + " Share:" + share + " Path:" + path);
										maybeCacheUpdated = false;
										return false;
									}
									break;
								case LockFileAccess.Write:
									if (access == FileAccessEx.GenericRead && (share & FileShare.Write) != 0) {
										logger.Info("Is Locked (shared, write)@" + infoId + "/" + result.ToString() + " Scope:" + (info != null ? info.LockScope.ToString() : "Null") + " Access:" + access + " Share:" + share + " Path:" + path);
										maybeCacheUpdated = false;
										return false;
									}
									break;
								case LockFileAccess.ReadWrite:
									if (access == FileAccessEx.GenericRead && (share & FileShare.ReadWrite) == FileShare.ReadWrite) {
										logger.Info("Is Locked (shared, readwrite)@" + infoId + "/" + result.ToString() + " Scope:" + (info != null ? info.LockScope.ToString() : "Null") + " Access:" + access + " Share:" + share + " Path:" + path);
										maybeCacheUpdated = false;
										return false;
									}
									break;
								default:
									if (access == FileAccessEx.GenericRead) {
										logger.Info("Is Locked (shared, default)@" + infoId + "/" + result.ToString() + " Scope:" + (info != null ? info.LockScope.ToString() : "Null") + " Access:" + access + " Share:" + share + " Path:" + path);
										maybeCacheUpdated = false;
										return false;
									}
									break;
							}
						}
						// A local lock that rejects this open leaves needServer set, so the server
						// check is skipped and the code below the loop returns true.
						maybeCacheUpdated = true;
						needServer = true;
					}

					// Reached only when the path has no local entry, or its count is zero.
					if (!needServer) {
						if (serverLockDiscovery != null && !serverLockDiscovery.IsEmpty) {
							// An exclusive server lock rejects every open, whatever access and
							// share are requested.
							if (serverLockDiscovery.LockScope == "exclusive") {
								result = true;
								logger.Info("Is Locked Server (exclusive)@" + infoId + "/" + result.ToString() + " Access:" + access + " Share:" + share + " Path:" + path);
								return result;
							}

							// The same rules as for a local shared lock, applied to the server's
							// access and share flags.
							if ((serverLockDiscovery.LockFileShare & LockFileShare.Read) != 0) {
								switch (serverLockDiscovery.LockFileAccess) {
									case LockFileAccess.Read:
										if (access == FileAccessEx.GenericRead && (share & FileShare.Read) != 0) {
											logger.Info("Is Locked Server (shared, read)@" + infoId + "/" + result.ToString() + " Access:" + access + " Share:" + share + " Path:" + path);
											maybeCacheUpdated = false;
											return false;
										}
										break;
									case LockFileAccess.Write:
										if (access == FileAccessEx.GenericRead && (share & FileShare.Write) != 0) {
											logger.Info("Is Locked Server (shared, write)@" + infoId + "/" + result.ToString() + " Access:" + access + " Share:" + share + " Path:" + path);
											maybeCacheUpdated = false;
											return false;
										}
										break;
									case LockFileAccess.ReadWrite:
										if (access == FileAccessEx.GenericRead && (share & FileShare.ReadWrite) == FileShare.ReadWrite) {
											logger.Info("Is Locked Server (shared, readwrite)@" + infoId + "/" + result.ToString() + " Access:" + access + " Share:" + share + " Path:" + path);
											maybeCacheUpdated = false;
											return false;
										}
										break;
									default:
										if (access == FileAccessEx.GenericRead) {
											logger.Info("Is Locked Server (shared, default)@" + infoId + "/" + result.ToString() + " Access:" + access + " Share:" + share + " Path:" + path);
											maybeCacheUpdated = false;
											return false;
										}
										break;
								}
							}
							// A server shared lock that did not admit the request, including one
							// without Read in its share mode, is reported as a conflict.
							result = true;
							logger.Info("Is Locked Server (shared, " + serverLockDiscovery.LockFileAccess + ")@" + infoId + "/" + result.ToString() + " Access:" + access + " Share:" + share + " Path:" + path);
							return result;
						} else {
							// No local lock and no non-empty server discovery means the open is
							// allowed.
							logger.Info("Is Locked@" + infoId + "/" + result.ToString() + " Scope:" + (info != null ? info.LockScope.ToString() : "Null") + " Access:" + access + " Share:" + share + " Path:" + path);
							return result;
						}
					}
				}
			}
			// Reached only after a local lock rejected the open.
			result = true; 
			logger.Info("Is Locked from map@" + infoId + "/" + result.ToString() + " Scope:" + (info != null ? info.LockScope.ToString() : "Null") + " Access:" + access + " Share:" + share + " Path:" + path);
			return result;
		}

		/// <summary>
		/// Returns -1 when there is no entry. Zero is possible, for an entry that Unlock left in
		/// the map.
		/// </summary>
		public int GetLockCount(string path) {
			lock (syncRoot) {
				LockInfo info = null;
				if (lockMap.TryGetValue(path, out info)) {
					return info.Count;
				}
				return -1;
			}
		}

		/// <summary>
		/// Insertion into a sorted list, scanning from the front. An entry whose date equals
		/// existing ones goes after them. Example: with dates [10, 20, 20, 30], inserting 20 places
		/// it before 30.
		/// </summary>
		protected void AddQueue(LockInfo lockInfo) {
			lock (syncRoot) {
				LinkedListNode<LockInfo> node = queue.First;
				if (node == null) {
					queue.AddFirst(new LinkedListNode<LockInfo>(lockInfo));
					return;
				}
				do {
					if (lockInfo.ModifiedDate.Ticks < node.Value.ModifiedDate.Ticks) {
						queue.AddBefore(node, new LinkedListNode<LockInfo>(lockInfo));
						return;
					}
					node = node.Next;
				} while (node != null);
				queue.AddLast(new LinkedListNode<LockInfo>(lockInfo));
			}
		}

		/// <summary>
		/// The first lock on an entry with a count of zero decides the server path. If the caller
		/// passes a server discovery, someone else already holds the server lock: the entry is
		/// marked LockedAnotherServer and is not queued. Otherwise it is queued so the thread takes
		/// a server lock. Later calls only increment the count. Scope, access and share keep the
		/// values from when the entry was created. The returned discovery is built from this call's
		/// arguments, not from the stored entry.
		/// </summary>
		public ExtendLockDiscovery Lock(ExtendLockDiscovery serverLockDiscovery, string path, LockScope lockScope, LockFileAccess access, LockFileShare share, ulong infoId, uint processId) {
			lock (syncRoot) {
				LockInfo info = null;
				if (!lockMap.TryGetValue(path, out info)) {
					info = new LockInfo(path, lockScope, access, share, processId);
					lockMap[path] = info;
				}
				logger.Info("File Lock@" + infoId + " Scope:" + info.LockScope + " Path:" + info.Path + " LockFileAccess:" + access + " LockFileShare:" + share);

				if (info.Count == 0) {
					if (serverLockDiscovery != null) {
						info.Add();
						info.LockedAnotherServer = true;
						info.LockDiscovery = serverLockDiscovery;
						logger.Info("item.LockedAnotherServer@" + infoId);
					} else {
						info.Add();
						info.LockedAnotherServer = false;
						info.ModifiedDate = System.DateTime.Now;
						AddQueue(info);
					}
				} else {
					info.Add();
				}
				return new ExtendLockDiscovery() { LockFileAccess = access, LockFileShare = share };
			}
		}

		/// <summary>
		/// Returns true only when the entry is removed from lockMap. It returns false while other
		/// holders remain, when the lock belongs to another server (the entry is kept with a count
		/// of zero), when the path is unknown, or when the server release keeps failing.
		/// </summary>
		public bool Unlock(WebDAVResource item, string path, ulong infoId) {
			lock (syncRoot) {
				LockInfo info = null;
				if (!lockMap.TryGetValue(path, out info)) {
					logger.Error("Unlock Error not in LockMap@" + infoId + "/" + path);
					return false;
				}
				logger.Info("Unlock@" + infoId + "/" + info.Path + "/Count:" + info.Count + " -> " + (info.Count - 1));
				info.Release();
				if (info.Count > 0) {
					logger.Info("Unlock LockedAnother@" + infoId + "/Count:" + info.Count);
					return false;
				}

				if (info.LockedAnotherServer) {
					logger.Info("Unlock LockedAnotherServer@" + infoId);
					return false;
				}

				// With no server lock yet, because the thread has not reached the entry, the entry
				// is simply dropped. If the queued copy is later reached, it is skipped because
				// its count is zero.
				if (info.ServerLock) {
					for (int retry = 0; retry < 3; retry++) { //ロックは確実に削除する
						try {
							logger.Info("Unlock Server@" + infoId + "/" + info.Path + " " + info.Count);
							con.FileUnlock(info.Path, info.LockDiscovery);
							// Setting ServerLock to false also clears the stored LockDiscovery.
							info.ServerLock = false;
							serverlockMap.Remove(info.Path);
							break;
						} catch (UnauthorizedException) {
							logger.Warn("Unlock Server UnauthorizedException@" + infoId + "/" + info.Path + " " + info.Count);
							if (retry < 2) continue;//リトライ
							return false;
						} catch (ConnectFailureException) {
							logger.Warn("Unlock Server ConnectFailureException@" + infoId + "/" + info.Path + " " + info.Count);
							if (retry < 2) continue; //リトライ
							return false;
						} catch (KeepAliveFailureException) {  //本来ありえない
							logger.Warn("Unlock Server KeepAliveFailureException@" + infoId + "/" + info.Path + " " + info.Count);
							if (retry < 2) continue; //リトライ
							return false;
						} catch (InternalServerErrorException) { //本来ありえない
							logger.Warn("Unlock Server Server Internal Server Error@" + infoId + "/" + info.Path + " " + info.Count);
							if (retry < 2) continue; //リトライ
							return false;
						} catch (LockDiscoveryNullException) {
							logger.Warn("Unlock Server LockDiscovery is null@" + infoId + "/" + info.Path + " " + info.Count);
							// Without a discovery there is nothing to release, so this falls
							// through to removing the entry.
							break;
						} catch (Exception ex) {
							logger.Error("Unlock Server@" + infoId + "/" + info.Path);
							logger.Error(ex, ex);
							return false;
						}
					}
				}
				logger.Info("Map Remove@" + infoId + "/" + info.Path);
				lockMap.Remove(info.Path);
				// Clears the resource's cached lock so later checks do not see the released lock.
				if (item != null) {
					logger.Info("item.LockType to None@" + infoId + "@" + item.GetHashCode());
					item.LockDiscovery = null;
				}
				return true;
			}
		}

		/// <summary>
		/// Moves the entry to newpath. If newpath already had an entry, its count and server state
		/// are folded into the moved one, and its count is set to zero, so any queued copy of it is
		/// skipped by the thread. Queued entries still holding oldpath are updated as well.
		/// </summary>
		public void Rename(string oldpath, string newpath) {
			lock (syncRoot) {
				LockInfo info = null;
				if (lockMap.TryGetValue(oldpath, out info)) {
					info.Path = newpath;
					LockInfo newinfo = null;
					if (lockMap.TryGetValue(newpath, out newinfo)) {
						info.Merge(newinfo);
					}
					lockMap[newpath] = info;
					lockMap.Remove(oldpath);
					logger.Debug("LockControler Rename " + oldpath + " To " + newpath + " Count:" + info.Count);
				}

				foreach (LockInfo item in queue) {
					if (item.Path == oldpath) {
						item.Path = newpath;
					}
				}
			}
		}


		/// <summary>
		/// Runs once: a second call returns immediately. It stops the thread loop and then tries up
		/// to three times per path to release each server lock listed in serverlockMap, using the
		/// map's discovery when the path is still in lockMap.
		/// </summary>
		public void Dispose() {
			lock (syncRoot) {
				if (!loop) {
					//すでに開放済み
					return;
				}
				loop = false;
				foreach (string path in serverlockMap.Keys) {
					LockInfo info = null;
					lockMap.TryGetValue(path, out info);
					for (int retry = 0; retry < 3; retry++) {
						try {
							con.FileUnlock(path, info != null ? info.LockDiscovery : null);
							logger.Info("Unlock " + path);
							break;
						} catch (UnauthorizedException) {
							logger.Warn("Unlock  UnauthorizedException " + path);
							continue;//リトライ
						} catch (ConnectFailureException) {
							logger.Warn("Unlock  ConnectFailureException " + path);
							continue; //リトライ
						} catch (KeepAliveFailureException) {  //本来ありえない
							logger.Warn("Unlock KeepAliveFailureException " + path);
							continue; //リトライ
						} catch (InternalServerErrorException) { //本来ありえない
							logger.Warn("Unlock Internal Server Error " + path);
							continue; //リトライ
						} catch (LockDiscoveryNullException) { //本来ありえない
							logger.Warn("Unlock LockDiscovery is null " + path);
							break;
						} catch (Exception ex) {
							logger.Error(ex, ex);
							break;
						}
					}
				}
			}
		}

		public void Debug(StreamWriter sw) {
			lock (syncRoot) {
				sw.WriteLine("[LockInfo]");
				foreach (string name in lockMap.Keys) {
					LockInfo lockInfo = lockMap[name];
					sw.WriteLine(name + ":" + lockInfo);
				}
			}
		}
	}

	/// <summary>
	/// Reference-counted lock state for one path, plus its server lock state. The ServerLock and
	/// LockedAnotherServer setters keep the two flags from being true together.
	/// </summary>
	public class LockInfo {
		private int count;

		/// <summary>
		/// MinValue until Lock or the thread sets it. A MinValue entry would be due at once.
		/// </summary>
		private DateTime modifiedDate = DateTime.MinValue;
		private string path;
		private bool serverLock = false;
		private bool lockedAnotherServer = false;

		private LockDiscovery lockDiscovery;
		private UInt32 processID;
		private LockScope lockScope;
		private LockFileAccess fileAccessMode;
		private LockFileShare fileShareMode;

		public DateTime ModifiedDate {
			get { return modifiedDate; }
			set { this.modifiedDate = value; }
		}

		public int Count {
			get { return count; }
		}

		public bool IsLocked {
			get {
				return count > 0;
			}
		}

		public string Path {
			get { return path; }
			set { path = value; }
		}

		public UInt32 ProcessID {
			get { return processID; }
			set { processID = value; }
		}

		public LockScope LockScope {
			get { return lockScope; }
			set { lockScope = value; }
		}

		public LockFileAccess FileAccessMode {
			get { return fileAccessMode; }
			set { fileAccessMode = value; }
		}

		public LockFileShare FileShareMode {
			get { return fileShareMode; }
			set { fileShareMode = value; }
		}

		/// <summary>
		/// Setting true clears LockedAnotherServer. Setting false discards the discovery, because
		/// its token no longer applies.
		/// </summary>
		public bool ServerLock {
			get { return serverLock; }
			set {
				serverLock = value;
				if (serverLock) {
					lockedAnotherServer = false;
				} else {
					lockDiscovery = null;
				}
			}
		}

		/// <summary>
		/// Setting true clears serverLock and processID, because the lock is owned elsewhere.
		/// </summary>
		public bool LockedAnotherServer {
			get { return lockedAnotherServer; }
			set {
				lockedAnotherServer = value;
				if (lockedAnotherServer) {
					serverLock = false;
					processID = 0;
				}
			}
		}

		public LockDiscovery LockDiscovery {
			get { return lockDiscovery; }
			set { lockDiscovery = value; }
		}

		public LockInfo(string path, LockScope lockScope, LockFileAccess access, LockFileShare share, uint processID) {
			this.path = path;
			this.processID = processID;
			this.lockScope = lockScope;
			this.fileAccessMode = access;
			this.fileShareMode = share;
		}

		public void Add() {
			count++;
		}

		/// <summary>
		/// Never goes below zero, so extra Unlock calls leave the count at 0.
		/// </summary>
		public void Release() {
			if (count > 0) {
				count--;
			}
		}

		/// <summary>
		/// Takes over other's holders and leaves other with a count of zero. This entry adopts
		/// other's server lock and discovery only if it has none, and is marked LockedAnotherServer
		/// if other was.
		/// </summary>
		public void Merge(LockInfo other) {
			count = count + other.count;
			other.count = 0;
			if (other.ServerLock && !this.ServerLock) {
				this.ServerLock = true;
				this.LockDiscovery = other.LockDiscovery;
			}
			if (other.LockedAnotherServer && !this.LockedAnotherServer) {
				this.LockedAnotherServer = true;
			}
		}

		public override string ToString() {
			return "Count: " + count + " ModifiedDate: " + this.modifiedDate + " ServerLock: " + serverLock
				+ " LockedAnotherServer: " + lockedAnotherServer + " LockScope: " + lockScope + " ProcessID: " + processID;
		}
	}
}
