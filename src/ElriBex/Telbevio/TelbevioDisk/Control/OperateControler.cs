/*
 * Serializes operations per path. Each path maps to an OperateInfo whose monitor is held by the
 * thread working on that path, while a shared syncRoot lock guards the map itself. Enter finds or
 * creates the entry and takes its monitor, waiting outside syncRoot while another thread holds it.
 * Exit lowers the hold count, may drop the entry, and releases the monitor. Rename moves an entry
 * to a new path only once it holds the monitors of both paths. A thread that enters a path is
 * expected to call Exit with the same path on that same thread, because a monitor can only be
 * released by the thread that owns it.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using System.Threading;
using log4net;

namespace ElriBex.Telbevio.TelbevioDisk.Control
{
    /// <summary>
    /// フォルダごとのオペレーションを排他制御するクラス。
    /// </summary>
    public class OperateControler
    {
        public ILog logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
        /// <summary>
        /// Guards folderOperateMap and every change to an OperateInfo count. It is held only
        /// briefly and never while blocking on an entry's monitor.
        /// </summary>
        protected Object syncRoot = new Object();
        /// <summary>
        /// Maps each path to the entry whose monitor serializes work on it. The default string
        /// comparer is case-sensitive, so paths that differ only in case get separate entries.
        /// </summary>
        protected Dictionary<string, OperateInfo> folderOperateMap = new Dictionary<string, OperateInfo>();
        /// <summary>
        /// Prefixed to every log message this instance writes.
        /// </summary>
        protected string myName = "";
        /// <summary>
        /// Uses the logger from the repository named by loggerName. If that lookup throws, it falls
        /// back to the default-repository logger that the field initializer already set.
        /// </summary>
        public OperateControler(string myName, string loggerName)
        {
            this.myName = myName;
            try
            {
                this.logger = LogManager.GetLogger(loggerName, System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
            catch (System.Exception)
            {
                this.logger = LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType.Name);
            }
            return;
        }

        /// <summary>
        /// 操作のロックを行う
        /// </summary>
        /// <param name="path">パス</param>
        /// <param name="infoId">FileSystemInfoのImaginaryHashCode</param>
        public void Enter(string path, ulong infoId)
        {
            OperateInfo operateInfo = null;
            bool addNew = false;
            // Loops until this thread owns the entry's monitor. A new entry already starts at
            // count 1, so only a reused entry is incremented. Example: thread A enters "X" (new
            // entry, count 1) and enters it again (reentrant TryEnter succeeds, count 2). Thread
            // B's TryEnter on "X" then fails, and B waits.
            while (true)
            {
                lock (this.syncRoot)
                {
                    if (this.folderOperateMap.TryGetValue(path, out operateInfo))
                    {
                        addNew = false;
                    }
                    else
                    {
                        addNew = true;
                        operateInfo = new OperateInfo();
                        this.folderOperateMap[path] = operateInfo;
                    }
                    // TryEnter never blocks, so syncRoot is never held while waiting. Monitors are
                    // reentrant, so the thread that already owns this one succeeds here.
                    if (System.Threading.Monitor.TryEnter(operateInfo))
                    {
                        if (!addNew)
                            operateInfo.Add();
                        this.logger.Debug(this.myName + " Entered @" + infoId + "/" + path + "/" + operateInfo.Count + "@" + operateInfo.GetHashCode());
                        // Returns still holding the entry's monitor; the matching Exit releases
                        // it.
                        break;
                    }
                }
                this.logger.Debug(this.myName + " Waiting...@" + path + "/" + operateInfo.Count);
                // Blocks outside syncRoot until the holder exits, since Exit must take syncRoot
                // first. It then releases at once and retries, because the entry may have been
                // removed or moved by Rename in the meantime. In that case the next pass creates
                // or finds the current entry.
                System.Threading.Monitor.Enter(operateInfo);
                System.Threading.Monitor.Exit(operateInfo);
                this.logger.Debug(this.myName + " Retry@" + path + "/" + operateInfo.Count);
            }
            return;
        }

        public void Rename(string oldpath, string newpath)
        {
            // If oldpath has no entry there is nothing to move, and the method returns at once.
            while (true)
            {
                OperateInfo oldOperateInfo = null;
                OperateInfo newOperateInfo = null;
                lock (this.syncRoot)
                {
                    oldOperateInfo = null;
                    newOperateInfo = null;
                    if (this.folderOperateMap.TryGetValue(oldpath, out oldOperateInfo))
                    {
                        // If the old monitor is busy, newOperateInfo stays null, so only the old
                        // monitor is waited on below.
                        if (System.Threading.Monitor.TryEnter(oldOperateInfo))
                        {
                            this.logger.Debug(this.myName + " Rename Entered@" + oldpath + "/" + oldOperateInfo.Count + "@" + oldOperateInfo.GetHashCode());
                            bool timeout = false;
                            // If newpath has no entry, nothing needs locking there. An existing
                            // entry must also be free; otherwise the old monitor is released and
                            // both monitors are waited on.
                            if (this.folderOperateMap.TryGetValue(newpath, out newOperateInfo))
                            {
                                if (System.Threading.Monitor.TryEnter(newOperateInfo))
                                {
                                    this.logger.Debug(this.myName + " Rename Entered@" + newpath + "/" + newOperateInfo.Count + "@" + newOperateInfo.GetHashCode());
                                }
                                else
                                {
                                    timeout = true;
                                }
                            }
                            if (!timeout)
                            {
                                try
                                {
                                    // The old entry, with its count and monitor, now serves
                                    // newpath, and any entry previously at newpath drops out of
                                    // the map. The break still runs the finally block, which
                                    // releases only the monitors taken in this pass.
                                    this.folderOperateMap.Remove(oldpath);
                                    this.folderOperateMap[newpath] = oldOperateInfo;
                                    break;
                                }
                                finally
                                {
                                    try
                                    {
                                        if (newOperateInfo != null)
                                        {
                                            this.logger.Debug(this.myName + " Rename Exit@" + newpath + "/" + newOperateInfo.Count + "@" + newOperateInfo.GetHashCode());
                                            System.Threading.Monitor.Exit(newOperateInfo);
                                        }
                                        this.logger.Debug(this.myName + " Rename Exit@" + oldpath + "/" + oldOperateInfo.Count + "@" + oldOperateInfo.GetHashCode());
                                        System.Threading.Monitor.Exit(oldOperateInfo);
                                    }
                                    catch (SynchronizationLockException e)
                                    {
                                        this.logger.Error(this.myName + " Rename SynchronizationLockException@" + oldpath + " to " + newpath, e);
                                    }
                                }
                            }
                            else
                            {
                                try
                                {
                                    this.logger.Debug(this.myName + " Rename Exit for Retry@" + oldpath + "/" + oldOperateInfo.Count + "@" + oldOperateInfo.GetHashCode());
                                    System.Threading.Monitor.Exit(oldOperateInfo);
                                }
                                catch (SynchronizationLockException e)
                                {
                                    this.logger.Error(this.myName + " Rename Exit for Retry SynchronizationLockException@" + oldpath + " to " + newpath, e);
                                }
                            }
                        }
                    }
                    else
                    {
                        break;
                    }
                }
                // Waits outside syncRoot until each busy monitor is released, then retries from a
                // fresh lookup.
                this.logger.Debug(this.myName + " Rename Waiting...@" + oldpath + "/" + oldOperateInfo.Count);
                System.Threading.Monitor.Enter(oldOperateInfo);
                System.Threading.Monitor.Exit(oldOperateInfo);
                this.logger.Debug(this.myName + " Rename Retry@" + oldpath + "/" + oldOperateInfo.Count);
                if (newOperateInfo != null)
                {
                    this.logger.Debug(this.myName + " Rename Waiting...@" + newpath + "/" + newOperateInfo.Count);
                    System.Threading.Monitor.Enter(newOperateInfo);
                    System.Threading.Monitor.Exit(newOperateInfo);
                    this.logger.Debug(this.myName + " Rename Retry@" + newpath + "/" + newOperateInfo.Count);
                }
            }
            return;
        }

        /// <summary>
        /// 操作のロックを解除する
        /// </summary>
        /// <param name="path">パス</param>
        /// <param name="release">ロックごと解除</param>
        /// <param name="infoId">FileSystemInfoのImaginaryHashCode</param>
        public void Exit(string path, bool release, ulong infoId, int debugid)
        {
            OperateInfo operateInfo = null;
            lock (this.syncRoot)
            {
                try
                {
                    // The indexer throws when path has no entry. That is logged and the method
                    // returns without touching any monitor.
                    operateInfo = this.folderOperateMap[path];
                    operateInfo.Release();
                    // Drops the entry only when release is set and no holds remain. With release
                    // false, an idle entry stays in the map at count 0, and the next Enter reuses
                    // it and raises the count back to 1.
                    if (operateInfo.Count <= 0 & release)
                    {
                        this.folderOperateMap.Remove(path);
                    }
                }
                catch (KeyNotFoundException e)
                {
                    this.logger.Error(this.myName + " Exit Error@" + infoId + "/" + debugid + "/" + path, e);
                    return;
                }
            }
            try
            {
                this.logger.Debug(this.myName + " Exit @" + infoId + "/" + debugid + "/" + path + "/" + release + "/" + operateInfo.Count + "@" + operateInfo.GetHashCode());
                // Runs outside syncRoot. Monitor.Exit throws SynchronizationLockException when the
                // calling thread does not own the monitor; that exception is logged, not rethrown.
                System.Threading.Monitor.Exit(operateInfo);
            }
            catch (SynchronizationLockException e)
            {
                this.logger.Error(this.myName + " Exit SynchronizationLockException@" + infoId + "/" + debugid + "/" + path, e);
            }
            return;
        }

        /// <summary>
        /// Writes each mapped path with its hold count while holding syncRoot, so the snapshot
        /// cannot interleave with Enter, Exit or Rename.
        /// </summary>
        public void Debug(StreamWriter sw, string label) {
            lock (this.syncRoot) {
                sw.WriteLine("[FolderOperateInfo " + label + "]");
                foreach(string key in this.folderOperateMap.Keys) {
                    OperateInfo info = this.folderOperateMap[key];
                    sw.WriteLine(key + ":" + info.Count);
                }
            }
        }

    }

    /// <summary>
    /// Holds the hold count for one path, and the object itself is the monitor that
    /// OperateControler locks. The count starts at 1 because its creator holds it at once, and
    /// Release stops at 0. In this code the count changes only under OperateControler's syncRoot.
    /// </summary>
    public class OperateInfo
    {
        private int count;
        public int Count
        {
            get { return count; }
        }
        public OperateInfo()
        {
            this.count = 1;
        }
        public void Add()
        {
            this.count++;
        }
        public void Release()
        {
            if (this.count > 0)
            {
                this.count--;
            }
        }
    }
}
