/*
 * Sends one HTTP GET for a WebDAV file, optionally limited to a byte range, using the credentials,
 * proxy, client certificate, cookies and encryption key copied from a WebDAVConnection when the
 * object is constructed. Execute returns the HttpWebResponse and exposes the body through
 * ResponseStream, wrapped for decryption when a key is set. Failures are caught and reported as a
 * null response, so callers check for null before reading. The caller owns and closes both the
 * stream and the response.
 */
using System;
using System.Net;
using System.IO;
using System.Text;

using ElriBex.Common.Encryption;

using ElriBex.Telbevio.Connection;
using ElriBex.Telbevio.Connection.Thread;
using System.Collections;
using log4net;

namespace ElriBex.Telbevio.TelbevioDisk.Connection
{
	/// <summary>
	/// FILEアクセス用クラス
	/// </summary>
	public class Download:FileTransferThread
	{
        public ILog logger;
		/// <summary>
		/// DAVファイルのパス
		/// </summary>
		private string DAVFilePath;

		/// <summary>
		/// 転送開始バイト
		/// </summary>
		private long startBytes=0;
	
		/// <summary>
		/// 転送終了バイト
		/// </summary>
		private long endBytes=-1;
	

		/// <summary>
		/// 上書きモードを指定
		/// </summary>
		/// <default value="0">
		/// </default>
		protected bool forceOverWrite = false;

        private CookieCollection cookie;

		/// <summary>
		/// 応答の本文（暗号化鍵があれば復号したもの）
		/// </summary>
		private Stream responseStream;
		public Stream ResponseStream { get { return this.responseStream; } }

		/// <summary>
		/// 上書きモードを指定
		/// </summary>
		/// <default value="0">
		/// </default>
		public bool ForceOverWrite
		{
			set
			{
				this.forceOverWrite = value;
			}
			get
			{
				return this.forceOverWrite;
			}
		}

        /// <summary>
        /// Cookie認証キャッシュ
        /// </summary>
        public CookieCollection Cookie
        {
            get
            {
                return this.cookie;
            }
            set
            {
                this.cookie = value;
            }
        }
	

		public Download(WebDAVConnection con,string srcFile,long startBytes,long endBytes,ILog logger)
		{
			this.logger = logger;
			// The path is rewritten by the connection before use. The other values copy the
			// connection's certificate policy, log, credentials, proxy, last cookies and
			// encryption key into the inherited transfer fields.
			this.DAVFilePath         = con.ReplaceUserPath( srcFile );
			this.policy              = con.CertificatePolicy;
			this.startBytes          = startBytes;
			this.endBytes            = endBytes;
			this.log                 = con.LogManager;
			this.myCredentialCache   = con.Credential;
			this.isTelbevio           = true;
			this.proxy               = con.Proxy;
            this.cookie              = con.LastCookie;
			this.encryptKey          = con.EncryptKey;
		}

        /// <summary>
        /// Sends the GET and returns the response, with its body in ResponseStream; the caller
        /// reads the body and then closes both, as RegisterToContentCache does. Returns null on any
        /// caught failure.
        /// </summary>
        public HttpWebResponse Execute()
        {
            HttpWebRequest  myHTTPWebRequest;			
            HttpWebResponse res = null;

            try
            {
				// For ranged requests, the inherited sentbyte counter starts at the range start.
				if(startBytes>0 || endBytes>=0)
				{
					sentbyte=startBytes;
				}
				myHTTPWebRequest					     = (HttpWebRequest)WebRequest.Create(WebDAVConnection.URLEncode(DAVFilePath));
				// Default credentials are used unless the connection has a user name or password,
				// in which case its credential cache is sent with pre-authentication.
				myHTTPWebRequest.Credentials		     = CredentialCache.DefaultCredentials;
				if(this.myCredentialCache.UserName != "" || this.myCredentialCache.Password != "")
				{
					myHTTPWebRequest.Credentials         = myCredentialCache;
					myHTTPWebRequest.PreAuthenticate     = true;
					myHTTPWebRequest.KeepAlive           = true;
					myHTTPWebRequest.Headers.Add("X-NG-Authorization","Basic");
				}else{
					myHTTPWebRequest.PreAuthenticate     = true;
					myHTTPWebRequest.KeepAlive           = true;
					// With no explicit credentials, UnsafeAuthenticatedConnectionSharing lets a
					// connection authenticated with the default credentials be reused across
					// requests.
					myHTTPWebRequest.UnsafeAuthenticatedConnectionSharing = true;
				}
				// A non-empty user name also adds an explicit Basic Authorization header built
				// from user:password, encoded with Encoding.Default and then Base64, so the
				// credentials go with the first request.
				if (this.myCredentialCache.UserName != null && this.myCredentialCache.UserName != "")
				{
					string userpass = this.myCredentialCache.UserName + ":" + this.myCredentialCache.Password ;
					byte[] byteArray = Encoding.Default.GetBytes(userpass);
					string base64EncodedValue = System.Convert.ToBase64String(byteArray, 0, byteArray.Length);
					myHTTPWebRequest.Headers.Add("Authorization", "Basic " + base64EncodedValue) ;
				}
				myHTTPWebRequest.Method              = "GET";
                // Each request gets its own cookie container, seeded with the connection's last
                // cookies when there are any.
                myHTTPWebRequest.CookieContainer = new CookieContainer();
                if (this.cookie != null)
                {
                    myHTTPWebRequest.CookieContainer.Add(cookie);
                }
				myHTTPWebRequest.ProtocolVersion     = this.httpVersion;
				// The header Translate: f asks a WebDAV server for the stored file rather than the
				// output of processing it.
				myHTTPWebRequest.Headers.Add("Translate","f"); 
				// A range is sent only when it starts after byte 0 or has an end: a closed range
				// when endBytes is set, an open one otherwise.
				if(startBytes>0 || endBytes>=0)
				{					
					if(endBytes>=0)
						AddRange(myHTTPWebRequest,startBytes,endBytes);
					else 
						AddRange(myHTTPWebRequest,startBytes);
				}
				if (policy.ClientCertificate != null) 
				{
					myHTTPWebRequest.ClientCertificates.Add(policy.ClientCertificate);
				}

                myHTTPWebRequest.UserAgent           = WebDAVConnection.UserAgent;

				myHTTPWebRequest.Proxy               = this.proxy;
				// Allows 20,000 ms (20 seconds) to wait for the response.
				myHTTPWebRequest.Timeout             = 20000;

				this.log.WriteLog(myHTTPWebRequest);
				// GetResponse throws WebException for error status codes, which the first catch
				// turns into null.
				res                                  = (HttpWebResponse)myHTTPWebRequest.GetResponse();
				Console.WriteLine("Content type: " + res.ContentType);
				Console.WriteLine("Content length: " + res.ContentLength);
                this.log.WriteLog(res);
				responseStream=res.GetResponseStream();
				// The decrypting stream is built only when a key exists and the length is known
				// and positive; the caller reads it through ResponseStream. A range that ends
				// before the end of the file carries no padding to remove.
				if(encryptKey!=null && res.ContentLength>0)
				{
				    responseStream=new AESDecryptStream(responseStream,endBytes<0?res.ContentLength:long.MaxValue,encryptKey);
				}
                return res;
            }
            catch(System.Net.WebException eC)
            {
                // Closing the error response releases its connection. This failure is logged at
                // info level only and is not added to errors.
                logger.Info(eC+" "+DAVFilePath,eC);
                if(eC.Response!=null) eC.Response.Close();
                return null;
            }
			catch(System.IO.IOException eIO)
			{
                logger.Error(eIO + " " + DAVFilePath, eIO);
				// The inherited errors list is created on first use, and IO and other failures are
				// recorded there with this path.
				if(this.errors==null) this.errors=new System.Collections.ArrayList();
                this.errors.Add(new FileTransferExceptionContainer(DAVFilePath, "CacheControler", eIO));
				this.log.WriteLog(eIO);
				return null;
			}
			catch(System.Exception e_)
			{
                logger.Error(e_ + " " + DAVFilePath, e_);
				if(this.errors==null) this.errors=new System.Collections.ArrayList();
                this.errors.Add(new FileTransferExceptionContainer(DAVFilePath, "CacheControler", e_));
				this.log.WriteLog(e_);
				return null;
			}
        }
	}
}
