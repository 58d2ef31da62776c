/*
 * Sends a local file to a server path by HTTP PUT, either as one request or as Content-Range
 * segments of divideSize bytes. Run cuts the requested range into segments and calls UploadPart
 * for each one. UploadPart calls UploadPartSub; after a proxy authentication failure it marks that
 * proxy in a table shared by all instances, so later requests buffer their body, and it retries
 * only the first part. UploadPartSub builds the request under the connection's shared lock, then
 * streams the file (through AESEncryptStream when encryptKey is set) in cache-cluster blocks,
 * feeding the content cache map and the MD5 state as it goes. fpos and csp persist across parts
 * until Init resets them, and failures are collected in errors rather than thrown, which Run
 * checks between segments.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using System.Collections;
using System.Security.Cryptography;

using log4net;

using ElriBex.Common.Encryption;
using ElriBex.Common.Resource;

using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.Connection.Log;
using ElriBex.Telbevio.Connection.Exceptions;
using ElriBex.Telbevio.Connection.Thread;
using ElriBex.Telbevio.Connection.Container;
using ElriBex.Telbevio.TelbevioDisk.Cache;

namespace ElriBex.Telbevio.TelbevioDisk.Connection
{
	/// <summary>
	/// ファイルのアップロードを行う
	/// </summary>
	public class Upload : FileTransferThread
	{
		public ILog logger;

		/// <summary>
		/// Cookie情報
		/// </summary>
		private CookieCollection cookie;
		public CookieCollection Cookie { get { return cookie; } set { cookie = value; } }

		/// <summary>
		/// アップロードファイル
		/// </summary>
		private string localPath;

		/// <summary>
		/// アップロード先パス
		/// </summary>
		private string serverPath;

		/// <summary>
		/// キャッシュ更新用
		/// </summary>
		protected CacheControler cacheCtl;

		/// <summary>
		/// ロック情報
		/// </summary>
		protected LockDiscovery lockDiscovery;

		/// <summary>
		/// アップロードの開始位置
		/// </summary>
		private long uploadStartBytes;

		/// <summary>
		/// アップロードの終了位置
		/// </summary>
		private long uploadEndBytes = -1;

		/// <summary>
		/// MD5ハッシュ計算用ストリーム
		/// </summary>
		protected MD5CryptoServiceProvider csp;

		/// <summary>
		/// キャッシュ参照用フラグメント番号
		/// </summary>
		protected int fpos;

		/// <summary>
		/// キャッシュ参照用コンテンツマップ
		/// </summary>
		protected ContentMap map;

		/// <summary>
		/// Resume サポート
		/// </summary>
		private bool enableResume = true;

		/// <summary>
		/// アップロード単位(Bytes)
		/// </summary>
		private long divideSize;

		/// <summary>
		/// PutのWebRequest
		/// </summary>
		protected HttpWebRequest request;

		/// <summary>
		/// 排他オブジェクト
		/// </summary>
		protected object syncObject;

		/// <summary>
		/// 作成日時
		/// </summary>
		protected DateTime createdTime = DateTime.MinValue;

		/// <summary>
		/// 更新日時
		/// </summary>
		protected DateTime modifiedTime = DateTime.MinValue;

		/// <summary>
		/// 計算したMD5値
		/// </summary>
		protected string calculatedMD5;
		/// <summary>
		/// Lowercase hex MD5 of the data sent, set only when a block ending the file has been
		/// hashed; Init does not clear it.
		/// </summary>
		public string CalculatedMD5 { get { return calculatedMD5; } }

		/// <summary>
		/// Sent as an Accept-Language header only when neither null nor empty.
		/// </summary>
		protected string lang;
		public string Lang { get { return lang; } set { lang = value; } }

		/// <summary>
		/// 基本Constructorだと1ファイルアップロード
		/// </summary>
		/// <param name="localPath">アップロード元ローカルディレクトリ</param>
		/// <param name="serverPath">アップロード先サーバディレクトリ</param>
		/// <param name="uploadStartBytes">アップロードの開始位置</param>
		/// <param name="uploadEndBytes">アップロードの終了位置</param>
		/// <param name="policy">HttpClientCertificatePolicy</param>
		/// <param name="log">ロガー</param>
		/// <param name="myCredentialCache">CredentialCache</param>
		/// <param name="proxy">WebProxy</param>
		/// <param name="isTelbevio">[独自拡張] リジューム通信機能をサポートするTelbevioサーバに対して動作する場合</param>
		/// <param name="enableResume">[独自拡張] レジューム機能のON/OFF</param>
		/// <param name="divideSize">[独自拡張] 分割アップロードサイズ</param>
		/// <param name="cookie">[独自拡張] クッキー情報</param>
		/// <param name="cacheCtl">キャッシュ更新用</param>
		/// <param name="con">WebDAVConnection</param>
		/// <param name="lockDiscovery">ロック情報</param>
		public Upload(string localPath, string serverPath, long uploadStartBytes, long uploadEndBytes, CustomCertificatePolicy policy, ElriBex.Telbevio.Connection.Log.LogManager log, NetworkCredential myCredentialCache, WebProxy proxy, bool isTelbevio, bool enableResume, long divideSize, CookieCollection cookie, CacheControler cacheCtl, WebDAVConnection con, LockDiscovery lockDiscovery, DateTime createdTime, DateTime modifiedTime, ILog logger)
		{
			this.logger = logger;
			this.cacheCtl = cacheCtl;

			// The path is rewritten before Init, because Init registers the content map under
			// serverPath.
			this.serverPath = con.ReplaceUserPath(serverPath);
			this.localPath = localPath;
			// Init needs localPath, serverPath, cacheCtl and logger already set, and it resets the
			// range fields to 0 and -1, so the requested range is assigned only after it.
			Init();

			this.uploadStartBytes = uploadStartBytes;
			this.uploadEndBytes = uploadEndBytes;

			this.policy = policy;
			this.log = log;
			this.myCredentialCache = myCredentialCache;
			this.isTelbevio = isTelbevio;
			this.proxy = proxy;
			this.enableResume = enableResume;
			this.divideSize = divideSize;
			this.cookie = cookie;
			this.lockDiscovery = lockDiscovery;
			this.createdTime = createdTime;
			this.modifiedTime = modifiedTime;
			// Requests are built under the connection's SyncObject, so request setup is serialised
			// with other users of that connection.
			this.syncObject = con.SyncObject;
		}

		/// <summary>
		/// キャッシュの初期化を行う
		/// </summary>
		public void Init()
		{
			uploadStartBytes = 0;
			uploadEndBytes = -1;

			sentbyte = 0;
			cancel = false;
			errors = null;

			// A fresh MD5 state, with fpos at 0, makes hashing and fragment numbering start again
			// from the first byte of the file.
			csp = new MD5CryptoServiceProvider();
			fpos = 0;
			FileInfo finfo = new FileInfo(localPath);

			// The map is sized from the file length at this moment; FileInfo.Length throws if the
			// file is missing.
			map = new ContentMap(serverPath, finfo.Length, FileIdentifier.Empty, logger);
			// Removing and re-registering under the cache's SyncRoot means other users of the
			// cache see either the old entry or the new map, never the path half-replaced.
			lock (cacheCtl.SyncRoot)
			{
				cacheCtl.Remove(serverPath);
				cacheCtl.RegisterContentMap(serverPath, map);
			}
		}

		/// <summary>
		/// アップロードを開始する
		/// </summary>
		public void Run()
		{
			// A divideSize of zero sends the configured range in a single request with no
			// splitting.
			if (divideSize == 0)
			{
				UploadPart(uploadStartBytes, uploadEndBytes);
				return;
			}

			long segmentStart = uploadStartBytes;
			long segmentEnd = uploadEndBytes;

			// 終了位置の算出
			if (segmentStart < 0)
			{
				segmentStart = 0;
			}
			// A negative end means "to the end of the file", so it becomes length - 1; an empty
			// file has no byte range and is sent as one whole-file request instead.
			if (segmentEnd < 0)
			{
				try
				{
					FileInfo finfo = new FileInfo(localPath);
					if (finfo.Length == 0)
					{
						UploadPart(uploadStartBytes, uploadEndBytes);
						return;
					}
					segmentEnd = finfo.Length - 1;
				}
				catch (Exception)
				{
					// If the length cannot be read, the loop runs once for range 0-0, and any
					// failure is recorded by UploadPartSub.
					segmentEnd = 0;
				}
			}

			// 分割アップロードの実施(divideSizeで分割してUploadPart)
			long end = segmentStart - 1;
			// end starts at segmentStart - 1 so the first test passes. Example: range 0-9 with
			// divideSize 4 sends 0-3, 4-7, then 8-9, the last part clamped to segmentEnd.
			for (long start = segmentStart; end < segmentEnd; start = end + 1)
			{
				end = start + divideSize - 1;
				if (end > segmentEnd)
				{
					end = segmentEnd;
				}

				UploadPart(start, end);

				// 200だった場合に失敗する可能性もあるので
				if (errors != null && errors.Count > 0)
				{
					// Later segments continue from this one, so the run stops at the first
					// recorded error.
					return;
				}
			}
		}

		/// <summary>
		/// 第３引数により、Content-Rangeヘッダ部を分割する
		/// </summary>
		/// <param name="startBytes">アップロードの開始位置</param>
		/// <param name="endBytes">アップロードの終了位置</param>
		public void UploadPart(long startBytes, long endBytes)
		{
			bool useBuffer = false;
			if (proxy != null && proxy.Address != null)
			{
				// A proxy already known to need a challenge gets a buffered body from the first
				// attempt.
				useBuffer = maybeDigestAuthProxys.ContainsKey(proxy.Address);
			}

			// Only the first part has nothing sent before it, so only its retry may start over.
			bool firstPart = fpos == 0;
			UploadPartSub(startBytes, endBytes, useBuffer);

			// Only the first recorded error is inspected.
			if (errors != null && errors.Count > 0 && ((UploadExceptionContainer)errors[0]).Exception is ProxyAuthenticationRequiredException)
			{
				if (proxy != null && proxy.Address != null)
				{
					// The mark is kept in a static table, so every later upload through this proxy
					// address buffers its body.
					maybeDigestAuthProxys[proxy.Address] = true;
				}
				// The retry starts over, resetting counters, errors, the MD5 state and the cache
				// map. A later part keeps its error, since the parts before it would be lost; the
				// caller's next attempt sends every part with the body buffered.
				if (firstPart)
				{
					// Init also clears errors, so the retry's outcome replaces the 407 entry.
					Init();
					UploadPartSub(startBytes, endBytes, true);
				}
			}
		}

		/// <summary>
		/// Keyed by proxy address; only presence matters. The table is wrapped as synchronized
		/// because it is shared across instances.
		/// </summary>
		private static Hashtable maybeDigestAuthProxys = Hashtable.Synchronized(new Hashtable());
		/// <summary>
		/// Builds and sends one PUT for startBytes..endBytes (a negative end means to the end of
		/// the file), with no exception escaping: failures are mapped to specific exception types
		/// and appended to errors. The request is prepared under syncObject, and the body is
		/// streamed outside that lock.
		/// </summary>
		public void UploadPartSub(long startBytes, long endBytes, bool useBuffer)
		{
			FileStream localFileStream = null;
			HttpWebResponse response = null;
			Stream requestStream = null;
			AESEncryptStream encryptStream = null;

			try
			{
				// http://msdn.microsoft.com/en-us/library/system.net.httpwebrequest.keepalive.aspx
				// If you're using a HttpWebRequest object to retrieve a stream 
				// If you're POSTing by using the GetRequestStream or BeginGetRequestStream methods, 
				// you must explicitly close the stream by using the Close method of the Stream object.
				if (!File.Exists(localPath))
				{
					// A missing file goes through the catch below and is recorded like any other
					// failure.
					throw new FileNotFoundException();
				}

				// 接続開始
				long fileSize;
				// All steps up to and including GetRequestStream run under the connection's lock;
				// the body is written after the lock is released.
				lock (syncObject)
				{
					request = (HttpWebRequest)WebRequest.Create(WebDAVConnection.URLEncode(serverPath));
					// These default credentials are replaced only when the user name or password
					// is non-empty.
					request.Credentials = CredentialCache.DefaultCredentials;

					// 認証は毎回行う
					if (myCredentialCache.UserName != "" ||
						myCredentialCache.Password != "")
					{
						request.Credentials = myCredentialCache;
						request.PreAuthenticate = true;
						request.KeepAlive = true;
						request.Headers.Add("X-NG-Authorization", "Basic");
					}
					else
					{
						request.PreAuthenticate = true;
						request.KeepAlive = true;
						request.UnsafeAuthenticatedConnectionSharing = true;

					}

					request.Method = "PUT";
					request.Headers.Add("Translate", "f");
					if (!String.IsNullOrEmpty(lang))
					{
						request.Headers.Add("Accept-Language", lang);
					}
					// Each request gets a new container seeded only from the cookie collection, so
					// cookies set by one response are not carried to the next part.
					request.CookieContainer = new CookieContainer();
					if (cookie != null)
					{
						request.CookieContainer.Add(cookie);
					}
					request.ProtocolVersion = httpVersion;

					FileInfo finfo = new FileInfo(localPath);
					fileSize = finfo.Length;
					// Opened for writing too: Mono can lock only a handle that may write.
					localFileStream = new FileStream(localPath, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite);
					// The whole file is locked for the length of the transfer; closing the stream
					// releases the lock.
					localFileStream.Lock(0, localFileStream.Length);
					localFileStream.Seek(0, SeekOrigin.Begin);

					// An empty file is never wrapped in the encrypting stream.
					if (encryptKey != null && localFileStream.Length > 0)
					{
						encryptStream = new AESEncryptStream(localFileStream, localFileStream.Length, encryptKey);
						// Only a range reaching the file's last byte is padded.
						if (endBytes < 0 || endBytes == localFileStream.Length - 1)
						{
							// Rounds up to the next multiple of 16, adding a full 16 when already
							// aligned: 100 becomes 112, and 96 also becomes 112.
							fileSize = fileSize + (16 - (fileSize % 16));
							if (endBytes >= 0)
							{
								// The end moves by the same padding, based on the unpadded length:
								// length 100 with end 99 gives 111.
								endBytes = endBytes + (16 - (finfo.Length % 16));
							}
						}
					}
					request.ContentLength = fileSize;

					// A ranged request is used when the start is past zero or an end is given.
					// Example: start 4, end 7, size 10 gives "bytes 4-7/10" and a body of 4 bytes.
					if (startBytes > 0 || endBytes >= 0)
					{
						if (endBytes >= 0)
						{
							request.Headers.Add("Content-Range", "bytes " + startBytes + "-" + endBytes + @"/" + fileSize);
							request.ContentLength = endBytes - startBytes + 1;
						}
						else
						{
							// With no end, the range runs to the last byte: start 4, size 10 gives
							// "bytes 4-9/10" and a body of 6 bytes.
							request.Headers.Add("Content-Range", "bytes " + startBytes + "-" + (fileSize - 1) + @"/" + fileSize);
							request.ContentLength = fileSize - startBytes;
						}
					}
					else
					{
						if (isTelbevio)
						{
							// Content-Range が存在するのとしないのではサーバサイドの処理が異なるため全時入れる
							request.Headers.Add("Content-Range", "bytes " + 0 + "-" + (fileSize - 1) + @"/" + fileSize);
						}

						request.ContentLength = fileSize;
					}

					if (isTelbevio)
					{
						// Times are sent in UTC using the RFC 1123 ("r") format.
						string creationDate = createdTime.ToUniversalTime().ToString("r");
						request.Headers.Add("X-NG-CreationDate", creationDate);
						string lastModified = modifiedTime.ToUniversalTime().ToString("r");
						request.Headers.Add("X-NG-LastModified", lastModified);
						logger.Debug("Upload Set Time :" + serverPath + " c[" + creationDate + "] m[" + lastModified + "]");

						// Resume is never requested for an encrypted body.
						if (enableResume && encryptStream == null)
						{
							request.Headers.Add("X-NG-ENABLE-RESUME", "");
						}
					}

					if (myCredentialCache.UserName != null &&
						myCredentialCache.UserName != "")
					{
						string auth = myCredentialCache.UserName + ":" + myCredentialCache.Password;
						string encauth = System.Convert.ToBase64String(Encoding.Default.GetBytes(auth));
						request.Headers.Add("Authorization", "Basic " + encauth);
					}

					if (policy.ClientCertificate != null)
					{
						request.ClientCertificates.Add(policy.ClientCertificate);
					}

					request.UserAgent = WebDAVConnection.UserAgent;
					request.Proxy = this.proxy;

					if (proxy.Credentials != null && ((NetworkCredential)proxy.Credentials).UserName != "")
					{
						string auth = ((NetworkCredential)proxy.Credentials).UserName + ":" +
							((NetworkCredential)proxy.Credentials).Password;

						string encauth = System.Convert.ToBase64String(Encoding.Default.GetBytes(auth));
						request.Headers.Add("Proxy-Authorization", "Basic " + encauth);
					}

					if (lockDiscovery != null)
					{
						// The WebDAV If header pairs the encoded URL with the lock token, so the
						// server accepts the write while the resource is locked.
						request.Headers.Add("If", "<" + WebDAVConnection.URLEncode(serverPath) + "> (<" + lockDiscovery.LockToken + ">)");
					}

					// A timeout of -1 means the request never times out on its own.
					request.Timeout = -1;
					log.WriteLog(request);

					// An unbuffered body cannot be resent after a proxy authentication challenge;
					// this is why UploadPart retries with buffering after a 407.
					request.AllowWriteStreamBuffering = useBuffer;
					requestStream = request.GetRequestStream();
				}

				// ボディストリームにファイルを登録
				byte[] buff = new byte[CacheControler.BUFFER_CLUSTER_SIZE];
				int readByte = 0;
				// With no end given the rest of the file is sent.
				long size = fileSize - startBytes;
				if (endBytes >= 0)
				{
					size = endBytes - startBytes + 1;
				}

				// sentbyte counts absolute file offsets, so it starts at startBytes; the cache
				// test below compares it with fpos times the cluster size.
				sentbyte = 0;
				if (startBytes > 0)
				{
					// After the earlier seek to 0, a seek from Current lands on startBytes; the
					// encrypting stream's position is advanced to match.
					localFileStream.Seek(startBytes, SeekOrigin.Current);
					sentbyte += startBytes;
					if (encryptStream != null)
					{
						encryptStream.StreamPosition += startBytes;
					}
				}

				do
				{
					int next = 0;
					int tail = 0;
					// Reads repeat until a whole cluster is filled or the range is used up, so
					// every block except a range's last is exactly BUFFER_CLUSTER_SIZE bytes.
					while (size > 0)
					{
						if (encryptStream != null)
						{
							next = encryptStream.Read(buff, tail, (int)Math.Min(CacheControler.BUFFER_CLUSTER_SIZE - tail, size));
						}
						else
						{
							next = localFileStream.Read(buff, tail, (int)Math.Min(CacheControler.BUFFER_CLUSTER_SIZE - tail, size));
						}
						
						size = size - next;
						tail = tail + next;
						if (tail >= CacheControler.BUFFER_CLUSTER_SIZE)
						{
							break;
						}
					}

					readByte = tail;

					if (readByte == 0)
					{
						// Nothing more to send; an empty range sends no body, and the hash is not
						// finished.
						break;
					}
					requestStream.Write(buff, 0, readByte);

					// Each block sent is also written to the content cache under fragment number
					// fpos when it fills that cluster of the file (or ends the file) and is not
					// cipher text; reads fetch any other cluster from the server.
					if (encryptStream == null && sentbyte == (long)fpos * CacheControler.BUFFER_CLUSTER_SIZE && (readByte == CacheControler.BUFFER_CLUSTER_SIZE || sentbyte + readByte == fileSize))
					{
						int index = cacheCtl.WriteToContentCache(serverPath, fpos, buff, readByte);
						map.Set(fpos, index, readByte);
					}
					// The hash is finished on the block that ends the file; with divided uploads
					// it covers data from the whole run because fpos and csp persist between
					// parts.
					if (size > 0 || (endBytes >= 0 && endBytes < fileSize - 1))
					{
						// Example: size 10 with end 7 keeps the hash open, so the next part can
						// continue it.
						csp.TransformBlock(buff, 0, readByte, buff, 0);
						
					}
					else
					{
						csp.TransformFinalBlock(buff, 0, readByte);
						byte[] hash = csp.Hash;
						StringBuilder md5builder = new StringBuilder();
						for (int i = 0; i < hash.Length; i++)
						{
							// Each byte becomes two lowercase hex digits, giving a 32-character
							// string for the 16-byte hash.
							md5builder.Append(hash[i].ToString("x2"));
						}
						map.SetMD5(md5builder.ToString());
						calculatedMD5 = md5builder.ToString();
						logger.Debug("***Calc MD5 " + map.Identifier.ToString());
					}
					// When divideSize is not a multiple of the cluster size, a part's last block
					// is short and sentbyte drifts from fpos times the cluster size; later blocks
					// then fail the cache test and are not cached.
					fpos++;
					
					sentbyte += readByte;
				} while (!cancel && readByte > 0);
				// Closing the file also releases the lock taken above.
				localFileStream.Close();
				localFileStream = null;

				// The request stream must be closed before GetResponse to complete the body; a
				// non-success status then arrives as a WebException.
				requestStream.Close();
				requestStream = null;

				response = (HttpWebResponse)request.GetResponse();
				response.Close();
				log.WriteLog(response);
			}
			catch (Exception e)
			{
				if (errors == null)
				{
					errors = new ArrayList();
				}
				if (e is WebException)
				{
					WebException webe = (WebException)e;
					if (webe.Response != null)
					{
						// Status codes not listed below keep the original WebException.
						HttpStatusCode statusCode = ((HttpWebResponse)webe.Response).StatusCode;

						switch (statusCode)
						{
							case HttpStatusCode.Forbidden:	// 403
								// The refused extension named by the server, when present, is put
								// into the message.
								string refusalExtension = webe.Response.Headers.Get("X-NG-REFUSAL-EXTENSION");
								if (String.IsNullOrEmpty(refusalExtension))
								{
									e = new PutException(localPath, ResourceMessage.GetMessage(typeof(Upload), 2), e);
								}
								else
								{
									e = new PutException(localPath, String.Format(ResourceMessage.GetMessage(typeof(Upload), 4), refusalExtension), e);
								}
								break;
							case (HttpStatusCode)423:	// Locked
								e = new PutException(localPath, ResourceMessage.GetMessage(typeof(Upload), 1), e);
								break;
							case HttpStatusCode.ProxyAuthenticationRequired:    // 407
								// This type is what UploadPart looks for to mark the proxy and
								// retry.
								e = new ProxyAuthenticationRequiredException();
								break;
							case HttpStatusCode.Conflict:	// 409
								e = new PutException(localPath, ResourceMessage.GetMessage(typeof(Upload), 3), e);
								break;
							case HttpStatusCode.UnsupportedMediaType:	// 415
								string virusdescription = webe.Response.Headers.Get("X-NG-MESSAGE");
								if (String.IsNullOrEmpty(virusdescription))
								{
									e = new VirusFoundException();
								}
								else
								{
									// The server's description is URL-decoded before it goes into
									// the exception.
									e = new VirusFoundException(WebDAVConnection.URLDecode(virusdescription));
								}
								break;
							case HttpStatusCode.InternalServerError:
								e = new InternalServerErrorException(e);
								break;
							case HttpStatusCode.ServiceUnavailable:
								e = new ServiceUnavailableException(e);
								break;
							case (HttpStatusCode)507:
								e = new InsufficientStorageException();
								break;
						}
					}
				}
				// Each entry keeps the source path, the destination path and the mapped exception.
				errors.Add(new UploadExceptionContainer(localPath, serverPath, e));
				log.WriteLog(e);
			}
			finally
			{
				// These are reached only on failure, since the success path nulls each one; errors
				// while closing are swallowed so the remaining closes still run.
				if (response != null)
				{
					try
					{
						response.Close();
					}
					catch (Exception) { }
				}

				if (localFileStream != null)
				{
					try
					{
						localFileStream.Close();
					}
					catch (Exception) { }
				}

				if (requestStream != null)
				{
					try
					{
						requestStream.Close();
					}
					catch (Exception) { }
				}
			}
		}

		/// <summary>
		/// Aborting makes a blocked write or GetResponse throw, so the failure is recorded through
		/// the catch in UploadPartSub.
		/// </summary>
		public void Abort()
		{
			if (request != null)
			{
				request.Abort();
				request = null;
			}
		}
	}
}
