/*
 * Keeps the bytes of remote files in one preallocated local file divided into 64 KiB slots, and
 * keeps copies of some recently read clusters in memory. Read turns an offset into cluster indexes
 * through the path's ContentMap. When a cluster has no slot, Read calls RegisterToContentCache,
 * which sends a ranged Download and writes each 64 KiB chunk to a slot obtained from the LRUQueue.
 * When the LRUQueue raises PushOut for a slot, the handler erases that cluster from its owner's
 * map and drops the map once no clusters remain. Reads, writes and mapping changes take a lock on
 * the cache FileStream, which SyncRoot hands out, and FileIdentifier decides whether a cached map
 * still describes the server's current file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using ElriBex.Common.Resource;
using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.Connection.Exceptions;
using ElriBex.Telbevio.TelbevioDisk.Common;
using ElriBex.Telbevio.TelbevioDisk.Common.Cache;
using ElriBex.Telbevio.TelbevioDisk.Launcher;
using ElriBex.Telbevio.TelbevioDisk.Util;
using System.Reflection;
using System.Windows.Forms;

using log4net;
using ElriBex.Telbevio.TelbevioDisk.Connection;

namespace ElriBex.Telbevio.TelbevioDisk.Cache
{
	public class CacheControler
	{
		public ILog logger=LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);
		/// <summary>
		/// RegisterToContentCache raises ReadStart and ReadEnd around a download that returned a
		/// body. It also raises ReadEnd when it catches an error.
		/// </summary>
		public delegate void ReadEventHandler();
		public event ReadEventHandler ReadStart;
		public event ReadEventHandler ReadEnd;

		/// <summary>
		/// One cluster is the unit a ContentMap counts in, the size of a slot in the cache file and
		/// the size of the buffer used while downloading.
		/// </summary>
		public const int BUFFER_CLUSTER_SIZE=65536;
		/// <summary>
		/// 3200 slots of 65536 bytes make 209,715,200 bytes, which matches the 200 MiB the
		/// constructor sets as the cache file's minimum length.
		/// </summary>
		protected const int MAX_BUFFER_CLUSTER=3200;

		/// <summary>
		/// Maps a server path to the map of which clusters of that file sit in which disk slots. A
		/// map is dropped when its last cluster is erased.
		/// </summary>
		protected Dictionary<string,ContentMap> contentFileMapping=new Dictionary<string,ContentMap>();
		private MetaDataCache              metaDataCache;
		/// <summary>
		/// Holds copies of recently read clusters keyed as path + "/" + cluster index. Remove and
		/// Rename drop these keys along with a path's clusters.
		/// </summary>
		protected LRUMap                 contentMemoryCache=new LRUMap(5);

		/// <summary>
		/// Maps a slot index in the cache file to the ContentCacheInfo (path and cluster) stored in
		/// that slot.
		/// </summary>
		protected LRUQueue contentCacheDiskMap=new LRUQueue(MAX_BUFFER_CLUSTER);
		protected string contentCacheFilePath;
		protected FileStream contentCache;
		protected WebDAVConnection con;

		public MetaDataCache MetaData
		{
			get
			{
				return metaDataCache;
			}
			set
			{
				metaDataCache=value;
			}
		}

		/// <summary>
		/// The cache FileStream doubles as the lock object used by the methods below, so outside
		/// code that locks SyncRoot is serialized with reads and downloads.
		/// </summary>
		public object SyncRoot
		{
			get
			{
				return this.contentCache;
			}
		}

		public CacheControler(string settingName,WebDAVConnection con,DAVSetting setting,TelbevioDisk disk)
		{
			try
			{
				// A logger named after the setting's display name is tried first. Any exception
				// falls back to one named only after the class.
				logger=LogManager.GetLogger(setting.DisplayName, MethodBase.GetCurrentMethod().DeclaringType.Name);
			}catch(Exception)
			{
				logger=LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType.Name);
			}


			// Cache files live in a Cache folder under the setting's temporary path, one file per
			// setting name. CreateDirectory does nothing if the folder already exists.
			contentCacheFilePath=setting.ReplacedTemporaryPath+"\\Cache";
			Directory.CreateDirectory(contentCacheFilePath);
			this.contentCacheFilePath=contentCacheFilePath+"\\"+settingName;
			// OpenOrCreate keeps an existing file. FileShare.Read lets other handles read it while
			// this one holds write access.
			contentCache=new FileStream(contentCacheFilePath,FileMode.OpenOrCreate,FileAccess.ReadWrite,FileShare.Read);
			// Grows the file to 200 MiB (209,715,200 bytes) so slot offsets up to that size can be
			// sought and written. A longer file is left as it is.
			if(contentCache.Length<200*1024*1024)contentCache.SetLength(200*1024*1024);
			this.con=con;

			// Subscribing before any write means slots pushed out by the queue are also erased
			// from their ContentMap.
			this.contentCacheDiskMap.PushOut += new LRUQueue.PushOutEventHandler(contentCacheDiskMap_PushOut);
			metaDataCache=new MetaDataCache();
		}

		//コンテンツキャッシュを解放する
		protected void ReleaseContentCache(string path,ContentMap map)
		{
			// Frees each cluster's disk slot (entries of -1 hold none) and its memory copy. The
			// map itself stays registered, so the caller removes it afterwards. Called from Remove
			// under its lock.
			for(int i=0;i<map.Length;i++)
			{
				int p=map.Get(i);
				if(p>=0)
				{
					this.contentCacheDiskMap.RemoveQueue(p);
				}
				this.contentMemoryCache.Remove(path+"/"+i);
			}
		}

		//コンテンツキャッシュを差し替える
		protected void contentCacheDiskMap_PushOut(object o)
		{
			// o is the ContentCacheInfo of the slot being pushed out. The lock is re-entrant, so
			// this handler can run from AddQueue inside WriteToContentCache's lock without
			// blocking.
			ContentCacheInfo info=o as ContentCacheInfo;
			lock(this.contentCache)
            {
				ContentMap map=null;
				// The path may already have been removed or renamed away, and then nothing is left
				// to erase.
				if(!this.contentFileMapping.TryGetValue(info.Path,out map)){
					return;
				}
				// Erase returns true when the map holds no cached clusters. The empty map is then
				// dropped, so the next Read for the path builds a fresh one.
				if(map.Erase(info.Position)){
					this.contentFileMapping.Remove(info.Path);
				}
			}
		}

		/// <summary>
		/// Frees the disk slots and memory copies held for the path before dropping its map. An
		/// unknown path is ignored.
		/// </summary>
		public void Remove(string serverPath)
		{
			lock(this.contentCache)
			{
				ContentMap map=null;
				if(this.contentFileMapping.TryGetValue(serverPath,out map))
				{
					this.ReleaseContentCache(serverPath,map);
					this.contentFileMapping.Remove(serverPath);
				}
			}
		}

		//コンテンツファイルに登録する
		public void RegisterContentMap(string serverPath,ContentMap map)
		{
			lock(this.contentCache){
				// Overwrites any map already stored for the path.
				this.contentFileMapping[serverPath]=map;
			}
		}

		/// <summary>
		/// Takes a slot from the queue, records the path and cluster it holds, and writes the bytes
		/// at slot × 65536; for example, slot 7 starts at byte 458,752. Returns the slot for the
		/// caller to store in the ContentMap. readBytes must not exceed 65536, or the write would
		/// reach into the next slot.
		/// </summary>
		public int WriteToContentCache(string serverPath,int fpos,byte[] b,int readBytes)
		{
			lock(this.contentCache){
				int index=this.contentCacheDiskMap.AddQueue(new ContentCacheInfo(serverPath,fpos));
				this.contentCache.Seek(index*BUFFER_CLUSTER_SIZE,SeekOrigin.Begin);
				this.contentCache.Write(b,0,readBytes);
				return index;
			}
		}
		
		//コンテンツキャッシュに読み込む
		public ContentMap RegisterToContentCache(string serverPath,long startPosition,long fileSize,FileIdentifier identifier)
		{
			// startPosition is a cluster index, not a byte offset. The method downloads from that
			// cluster, writes each 64 KiB chunk into a disk slot, and returns the path's
			// ContentMap, creating or replacing it as needed.
			lock(this.contentCache)
			{
				ContentMap map=null;
				HttpWebResponse res = null;
				Stream responseStream=null;
				long contentLength=0;
				Progress progress=null;
				try{
				
					long	fposTo = -1;
					// The request is limited when more than 128 clusters (8 MiB) remain: 128
					// clusters from a later start, only 16 clusters (1 MiB) from cluster 0.
					// Otherwise fposTo stays -1 and the rest of the file is requested. Example: a
					// 20 MiB file fetches bytes 0 to 1,048,575 from cluster 0, and bytes 655,360
					// to 9,043,967 from cluster 10.
					if(fileSize-startPosition*BUFFER_CLUSTER_SIZE>BUFFER_CLUSTER_SIZE*128)
					{
						fposTo = startPosition*BUFFER_CLUSTER_SIZE+BUFFER_CLUSTER_SIZE*128-1;
						if(startPosition==0) fposTo = startPosition*BUFFER_CLUSTER_SIZE+BUFFER_CLUSTER_SIZE*16-1;
					}

					Download c = new ElriBex.Telbevio.TelbevioDisk.Connection.Download(this.con,serverPath,startPosition*BUFFER_CLUSTER_SIZE,fposTo,logger);
					c.HttpVersion = con.HttpVersion;
					res = c.Execute();
					// Execute returns null when the request fails. The map is then still created
					// or checked below and returned without new clusters.
					if(res!=null){ 
						responseStream=c.ResponseStream;
						contentLength=res.ContentLength;
					}

					if(!this.contentFileMapping.TryGetValue(serverPath,out map))
					{
						map=new ContentMap(serverPath,fileSize,identifier,logger);
						this.RegisterContentMap(serverPath,map);
						logger.Debug("RegisterToContentCache new "+serverPath+" "+map.FileSize);
					}else{
						// A stored map whose size or identifier differs from the caller's
						// describes another version of the file. It is removed and the method
						// calls itself, which creates a fresh map and issues a new request. The
						// response from this attempt is closed by this call's finally block.
						if(map.FileSize!=fileSize 
							|| !map.Identifier.Match(identifier)
							)
						{
							logger.Error("RegisterToContentCache not match "+serverPath+" "+map.FileSize+"/"+fileSize+"/"+map.Identifier.ToString()+"/"+identifier.ToString());
							this.Remove(serverPath);
							return RegisterToContentCache(serverPath,startPosition,fileSize,identifier);
						}
						logger.Debug("RegisterToContentCache "+serverPath+" "+map.FileSize);
					}

					if(responseStream==null)
					{
						return map;
					}

					byte[] b = new byte[BUFFER_CLUSTER_SIZE];
					int totalReadSize=0;
					int cacheReadBytes=0;
					int rsize=0;

					// fpos is the cluster being filled; it starts at startPosition and rises by
					// one for each written chunk.
					int fpos=(int)startPosition;

					if(this.ReadStart!=null) this.ReadStart();

					// The counter measures progress against this response's length, not the whole
					// file's.
					ProgressCounter counter=new ProgressCounter();
					counter.SetTotalBytes(contentLength);

					long readBytes=0;

					long start=DateTime.Now.Ticks;
					bool isSilent=false;
					do{
						cacheReadBytes=0;
						rsize=0;
						// Fills one 64 KiB buffer before it is written out. A response without a
						// length (-1) is read until the stream ends, and a stream that ends before
						// the expected length stops the download.
						while(contentLength!=0)
						{
							rsize=responseStream.Read(b,cacheReadBytes,BUFFER_CLUSTER_SIZE-cacheReadBytes);
							if(rsize<=0) break;
							contentLength-=rsize;
							cacheReadBytes+=rsize;

							readBytes+=rsize;

							counter.Update(readBytes);

							//1. すでにダイアログがオープンしたときの処理 -> アップデートしてウィンドウ内データを更新する
							if(progress==null){
								//2. ダイアログをオープンしていない場合の処理
								//2-1. ダイアログをオープンする条件に使用できない場合は、スルーして別処理で追加されたデータの更新を待つ
								if(!isSilent){
									//2-2. ダイアログをオープンする条件を満たす場合は超える場合は、ウィンドウを開く
									if(DateTime.Now.Ticks-start>2*10000*1000)
									{
										if(counter.Is20PercentProgressed()==false){
											progress=new Progress(true);
											progress.SetProgressBar(counter.TotalBytes);
											progress.Show();
										}else{
											isSilent=true;
										}
									}
								}
							}else{
								progress.Update(readBytes);
							}

							// Stops once the buffer holds a full cluster, so each write below
							// covers exactly one slot.
							if(cacheReadBytes>=BUFFER_CLUSTER_SIZE) break;
						}
						totalReadSize=cacheReadBytes;

						// A pass that reads nothing means the stream ended or the expected length
						// was used up. A short final chunk was already written on the previous
						// pass.
						if(totalReadSize==0) break;
						// If the cluster already has a slot, that slot is released first so one
						// cluster never occupies two slots.
						int cacheIndex=map.Get(fpos);
						if(cacheIndex>=0)
						{
							this.contentCacheDiskMap.RemoveQueue(cacheIndex);
						}

						int pos=WriteToContentCache(serverPath,fpos,b,totalReadSize);
						// Stores the real byte count, because the file's last cluster can be
						// shorter than 65536 and Read stops at a short cluster.
						map.Set(fpos,pos,totalReadSize);

						// Lets the progress dialog repaint, since this loop runs synchronously
						// while holding the cache lock.
						if(progress!=null)Application.DoEvents();

						fpos++;
					}while(totalReadSize>0);

					// Set to null after closing so the finally block does not close the dialog a
					// second time.
					if(progress!=null)
					{
						progress.Close();
						progress.Dispose();
						progress=null;
					}
					if(this.ReadEnd!=null) this.ReadEnd();
				}catch(Exception e)
				{
					// Errors are reported as a tooltip and the map is still returned, possibly
					// partly filled or null. An open progress dialog is closed in finally.
					if(this.ReadEnd!=null) this.ReadEnd();
					TelbevioDiskForm.ShowToolTip(string.Format(ResourceMessage.GetMessage(typeof( CacheControler ),1),Path.GetFileName(serverPath)),
						ResourceMessage.GetMessage(typeof( CacheControler ),2),ToolTipIcon.Error,logger);
					logger.Error(e,e);
				}finally{
					if(progress!=null)
					{
						progress.Close();
						progress.Dispose();
					}
					// Flushes the written chunks, then closes the body stream and the response.
					// Errors during cleanup are ignored.
					try{
						contentCache.Flush();
						if ( responseStream != null ) 
						{ 
							responseStream.Close(); 
							responseStream = null; 
						}
						if ( res != null ) 
						{
							res.Close(); 
							res = null; 
						}					
					}catch(Exception){}
				}
				return map;
			}
		}
		

		//ファイル名変更時にキャッシュ名を変更する
		public void Rename(string oldpath,string newpath)
		{
			// Any cache already held for the new path is freed first, so the moved map leaves no
			// stale slots or copies under that name.
			lock(this.contentCache)
			{
				Remove(newpath);

				ContentMap map=null;
				if(this.contentFileMapping.TryGetValue(oldpath,out map))
				{
					this.contentFileMapping.Remove(oldpath);
					this.RegisterContentMap(newpath,map);

					// Memory copies are keyed by path, so the old keys are dropped. Each disk
					// slot's ContentCacheInfo is renamed in place so that a later PushOut finds
					// the map under its new path.
					for(int i=0;i<map.Length;i++)
					{
						this.contentMemoryCache.Remove(oldpath+"/"+i);
						if(map.Get(i)!=-1) ((ContentCacheInfo)contentCacheDiskMap.Peek(map.Get(i))).Path=newpath;
					}

				}
			}
		}

		//キャッシュをメモリ/ディスクから読んで返す
		public uint Read(string path,byte[] buffer,long offset,long fileSize,FileIdentifier identifier)
		{
			// Copies up to buffer.Length bytes starting at offset and returns how many were
			// copied, with 0 meaning nothing could be read. Missing clusters are downloaded on
			// demand through RegisterToContentCache.
			lock(this.contentCache)
			{
				// An empty MD5 is only logged; Match then compares size and modified time.
				if(string.IsNullOrEmpty(identifier.MD5))
				{
					logger.Info("MD5 is empty. "+path+" FileIdentifier "+identifier.ToString());
				}

				ContentMap map=null;
				this.contentFileMapping.TryGetValue(path,out map);
				
				if(map!=null){
					// A map built for a different version of the file is discarded along with its
					// slots, so its bytes are not returned.
					if(!map.Identifier.Match(identifier))
					{
						logger.Info("FileIdentifier is not match "+path+":map:"+map.Identifier.ToString()+"/"+identifier.ToString());
						this.Remove(path);
						map=null;
					}
				}

				if(map==null)
				{
					// With no usable map, the file is registered from cluster 0, which also
					// downloads its first clusters (1 MiB for files over 8 MiB).
					map=RegisterToContentCache(path,0,fileSize,identifier);
					if(map==null){
						logger.Error("Read/"+path+" Offset="+offset+" Result 0:1");
						return 0;
					}
				}

				// A zero-length file has no clusters and yields 0. It is logged as an error only
				// when the map claims a nonzero size.
				if(map.Length==0)
				{
					if(map.FileSize>0)
						logger.Error("Read/"+path+" Offset="+offset+" Result 0:2");
					return 0;
				}

				uint resultByte=0;

				// Example: offset 200,000 gives cluster 3, which starts at 196,608, and a position
				// of 3,392 inside it.
				int index=(int)(offset/BUFFER_CLUSTER_SIZE);
				int mod=(int)(offset%BUFFER_CLUSTER_SIZE);

				while(true)
				{
					// Stops past the last cluster, so a read that runs beyond the file returns
					// what was copied so far.
					if(!map.Exist(index))break;

					int fpos=map.Get(index);
					// A cluster without a slot was never fetched or was pushed out. It is
					// downloaded from this cluster onward and its slot looked up again, possibly
					// in a new map object.
					if(fpos<0)
					{
						logger.Debug("***Cache out data found. pos="+index);
						map=RegisterToContentCache(path,index,fileSize,identifier);
						fpos=map!=null?map.Get(index):-1;
				    }
					if(fpos<0)
					{
						logger.Error("Failed to Read. offset = "+offset+" path="+path+" Identifier="+identifier.ToString()+" pos="+index+" size="+fileSize);
						return 0;
					}
					// A size of -1 means the cluster was never set, and 0 can come from an
					// out-of-range Size call. Both end the read with 0.
					int msize=map.Size(index);
					if(msize==0)
					{
						logger.Error("Invalid Read (size=0). offset = "+offset+" path="+path+" Identifier="+identifier.ToString()+" pos="+index+" size="+fileSize);
						return 0;
					}
					if(msize<0)
					{
						logger.Error("Invalid Read (size="+msize+"). offset = "+offset+" path="+path+" Identifier="+identifier.ToString()+" pos="+index+" size="+fileSize);
						return 0;
					}
					// Marks the slot as recently used in the disk queue.
					this.contentCacheDiskMap.Hit(fpos);

					// The memory copy is used when present. Otherwise the slot is read from disk
					// at slot × 65536 and kept in memory for later reads.
					byte[] dataBuffer=(byte[])contentMemoryCache[path+"/"+index];

					int rsize=0;
					if(dataBuffer==null)
					{
						dataBuffer=new byte[msize];
						this.contentCache.Seek(fpos*BUFFER_CLUSTER_SIZE,SeekOrigin.Begin);
						rsize=this.contentCache.Read(dataBuffer,0,msize);

						contentMemoryCache.Add(path+"/"+index,dataBuffer);
					}else{
						rsize=dataBuffer.Length;
					}

					// Copies the smaller of the space left in the buffer and the bytes left in
					// this cluster after mod; for example, a 4,096-byte buffer at mod 3,392 in a
					// full cluster copies 4,096. The value is negative when mod lies beyond a
					// short cluster's end, such as an offset past the end of the file within its
					// last cluster.
					long notRead=System.Math.Min(buffer.Length-resultByte,rsize-mod);
					if(notRead<0)
					{
						logger.Debug("Invalid Read. offset = "+offset);
						return 0;
					}

					uint nr=(uint)notRead;

					System.Array.Copy(dataBuffer,mod,buffer,resultByte,nr);

					resultByte+=nr;

					// The read continues into the next cluster only when the buffer is not full
					// and this cluster held a full 65536 bytes, because a short cluster ends the
					// file's data.
					if(resultByte>=buffer.Length || msize!=BUFFER_CLUSTER_SIZE) break;
					index++;
					mod=0;
				}
				return resultByte;
			}
		}

		/// <summary>
		/// Closes the cache file and disposes the metadata cache. It then deletes the whole Cache
		/// folder recursively, ignoring any error.
		/// </summary>
		public void Dispose()
		{
			if(this.contentCache!=null) {
				this.contentCache.Close();
				this.contentCache=null;
			}
			metaDataCache.Dispose();
			try
			{
				Directory.Delete(Path.GetDirectoryName(contentCacheFilePath),true);
			}catch{
			}
		}


		/// <summary>
		/// Caches folder types per path and is locked separately from the content cache, so these
		/// lookups do not wait on downloads.
		/// </summary>
		protected LRUMap folderTypeCache=new LRUMap(1000);
		/// <summary>
		/// Returns the cached value when present; otherwise asks the server for the foldertype
		/// property up to three times. Unauthorized, connect, keep-alive and internal server errors
		/// are retried, and on the third failure an empty string is returned without caching, so
		/// the next call asks again. Any other exception returns an empty string at once. The lock
		/// is held during server calls, so concurrent lookups wait.
		/// </summary>
		public string GetFolderType(string path)
		{
			string retType=null;
			lock(folderTypeCache){
				retType=(string)folderTypeCache[path];
				if(retType==null){
									
					for(int i=0;i<3;i++)
					{
						try{
							retType=con.GetItemProperty(path,"foldertype",WebDAVConnection.TELBEVIO_NAMESPACE);
							break;
						}catch(UnauthorizedException){
							logger.Warn("GetFolderType UnauthorizedException "+path);
							if(i>=2){
								return "";
							}
							continue;
						}catch(ConnectFailureException){
							logger.Warn("GetFolderType ConnectFailureException "+path);
							if(i>=2){
								return "";
							}
							continue;
						}catch(KeepAliveFailureException){
							logger.Warn("GetFolderType KeepAliveFailureException "+path);
							if(i>=2){
								return "";
							}
							continue;
						}catch(InternalServerErrorException){
							logger.Warn("GetFolderType InternalServerError "+path);
							if(i>=2){
								return "";
							}
							continue;
						}catch(Exception e){
							logger.Error("GetFolderType Error:"+path);
							logger.Error(e,e);
							return "";
						}
					}
					folderTypeCache.Add(path,retType);
				}
			}
			return retType;
		}

		/// <summary>
		/// Writes each map with its size, cluster count and identifier, plus the slot and byte
		/// count of each cached cluster. It then writes each entry of the disk queue with its path
		/// and cluster.
		/// </summary>
		public void Debug(StreamWriter sw)
		{
			lock(this.contentCache)
			{
				sw.WriteLine("[contentFileMapping]");
				foreach(string p in this.contentFileMapping.Keys)
				{
					ContentMap m=contentFileMapping[p];
					sw.WriteLine(p+":"+m.FileSize+":"+m.Length+":"+m.Identifier.ToString());
					for(int i=0;i<m.Length;i++)
					{
						if(m.Get(i)!=-1){
							sw.WriteLine("  "+m.Get(i)+":"+m.Size(i));
						}
					}
				}

				sw.WriteLine("[contentCacheDiskMap]");
				foreach(int i in this.contentCacheDiskMap.Keys)
				{
					ContentCacheInfo o=(ContentCacheInfo)contentCacheDiskMap.Peek(i);
					sw.WriteLine(i+":"+o.Path+":"+o.Position);
				}
			}
		}
	}

	/// <summary>
	/// Identifies one version of a server file by its MD5 or, when there is no MD5, by size and
	/// modified time.
	/// </summary>
	public struct FileIdentifier
	{
		/// <summary>
		/// Empty uses a null MD5, size -1 and DateTime.MinValue, the exact values IsEmpty tests.
		/// </summary>
		public static readonly FileIdentifier Empty=new FileIdentifier(null,-1,DateTime.MinValue);

		string md5;
		public string MD5
		{
			get
			{
				return md5;
			}
			set
			{
				md5=value;
			}
		}
		long size;
		public long Size
		{
			get
			{
				return size;
			}
			set
			{
				size=value;
			}
		}
		DateTime modifiedTime;
		public DateTime ModifiedTime
		{
			get
			{
				return modifiedTime;
			}
			set
			{
				modifiedTime=value;
			}
		}

		public bool IsEmpty
		{
			get
			{
				return this.md5==null && this.size==-1 && modifiedTime==DateTime.MinValue;
			}
		}

		/// <summary>
		/// When both sides carry an MD5, only the hashes are compared. When exactly one does, they
		/// never match, and when neither does, size and modified time must both be equal. Example:
		/// MD5 "a" against an identifier with no MD5 but the same size gives false.
		/// </summary>
		public bool Match(FileIdentifier other)
		{
			if(!String.IsNullOrEmpty(this.MD5) && !String.IsNullOrEmpty(other.MD5))
			{
				return this.MD5==other.MD5;
			}else{
				return String.IsNullOrEmpty(this.MD5)
						&& String.IsNullOrEmpty(other.MD5)
						&& this.Size==other.Size
						&& this.ModifiedTime==other.ModifiedTime;
			}
		}

		public FileIdentifier(string MD5,long size,DateTime lastWriteTime)
		{
			this.md5=MD5;
			this.size=size;
			this.modifiedTime=lastWriteTime;
		}

		/// <summary>
		/// Shows the MD5 when present and otherwise size and modified time, the same fields Match
		/// compares.
		/// </summary>
		public override string ToString()
		{
			if(!String.IsNullOrEmpty(md5))
			{
				return "MD5: "+this.md5;
			}else{
				return "Size: "+this.size+" LastWriteTime: "+this.modifiedTime.ToString();
			}
		}
	}


	//パス名とMD5の保存
	public class ContentMap
	{
		protected ILog logger;

		protected string filename;
		public long FileSize
		{
			get
			{
				return filesize;
			}
		}
		protected long filesize;
		public int Length
		{
			get
			{
				return map.Length;
			}
		}

		public FileIdentifier Identifier
		{
			get
			{
				return identifier;
			}
		}
		protected FileIdentifier identifier=FileIdentifier.Empty;

		/// <summary>
		/// map holds the disk slot of each cluster and size holds its byte count; both are -1 while
		/// the cluster is not cached. count is the number of clusters currently cached.
		/// </summary>
		protected int[] map;
		protected int[] size;
		protected int count;

		public ContentMap(string filename,long filesize,FileIdentifier identifier,ILog logger)
		{
			this.filename=filename;
			this.filesize=filesize;
			// One entry per 64 KiB cluster, rounding up: 100,000 bytes need 2 clusters, 65,536
			// bytes need 1, and an empty file needs none.
			this.map=new int[filesize/CacheControler.BUFFER_CLUSTER_SIZE+(filesize%CacheControler.BUFFER_CLUSTER_SIZE==0?0:1)];
			this.size=new int[filesize/CacheControler.BUFFER_CLUSTER_SIZE+(filesize%CacheControler.BUFFER_CLUSTER_SIZE==0?0:1)];
			for(int i=0;i<map.Length;i++)
			{
				map[i]=-1;
				size[i]=-1;
			}
			this.identifier=identifier;
			this.logger=logger;
		}

		public void Set(int pos,int index,int s)
		{
			try{
				// An empty file has no entries, so recording a zero-byte chunk for it is skipped
				// rather than indexed.
				if(filesize==0 && pos==0 && s==0)
				{
					return;
				}

				// count grows only when a cluster goes from uncached to cached, so rewriting a
				// cached cluster does not count it twice.
				if(map[pos]==-1) count++;
				map[pos]=index;
				size[pos]=s;
			}catch(IndexOutOfRangeException e)
			{
				logger.Error("Set Error@"+filename+"/"+filesize+"/"+map.Length+"/"+pos,e);
			}
		}

		//自分が存在しないキャッシュならtrue
		public bool Erase(int pos)
		{
			try{
				if(map[pos]!=-1) count--;
				map[pos]=-1;
				size[pos]=-1;
			}catch(IndexOutOfRangeException e)
			{
				logger.Error("Erase Error@"+filename+"/"+filesize+"/"+map.Length+"/"+pos,e);
			}
			// Returns true once no clusters remain cached, which tells the caller the map can be
			// dropped.
			if(count<=0) return true;
			return false;
		}

		/// <summary>
		/// Returns -1 both for an uncached cluster and for an out-of-range one.
		/// </summary>
		public int Get(int pos)
		{
			try{
				return map[pos];
			}catch(IndexOutOfRangeException e)
			{
				logger.Error("Get Error@"+filename+"/"+filesize+"/"+map.Length+"/"+pos,e);
				return -1;
			}
		}
		/// <summary>
		/// Returns 0 for an out-of-range cluster, which Read treats as an invalid read.
		/// </summary>
		public int Size(int pos)
		{
			try{
				return size[pos];
			}catch(IndexOutOfRangeException e)
			{
				logger.Error("Size Error@"+filename+"/"+filesize+"/"+map.Length+"/"+pos,e);
				return 0;
			}
		}

		public bool Exist(int pos)
		{
			if(map.Length<=pos) return false;
			return true;
		}

		public void SetMD5(string md5)
		{
			// identifier is a struct field, so this changes the stored value, whereas the
			// Identifier property returns only a copy.
			this.identifier.MD5=md5;
		}
	}

	/// <summary>
	/// Records which path and cluster a disk slot holds. Path is settable so Rename can update
	/// slots in place.
	/// </summary>
	public class ContentCacheInfo
	{
		protected string path;
		protected int position;

		public int Position
		{
			get{
				return position;
			}
			set{
				position=value;
			}
		}

		public string Path
		{
			get{
				return path;
			}
			set{
				path=value;
			}
		}

		public ContentCacheInfo(string path,int position)
		{
			this.path=path;
			this.position=position;
		}
	}
}
