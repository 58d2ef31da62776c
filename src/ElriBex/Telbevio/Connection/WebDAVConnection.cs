/*
 * Sends every WebDAV request made against the server. Each request method builds an HttpWebRequest
 * through CreateRequest, which percent-encodes the URL and attaches the Basic credentials, proxy
 * credentials, client certificate and the cookies kept from earlier responses. It then hands the
 * request to Send, which writes any XML body, logs both sides, keeps new cookies and turns
 * WebException failures into the connection's own exception types. Property reads go through
 * Propfind and GetProperties, which flatten the multistatus XML into a table keyed by decoded full
 * URL. AddCredential must run before calls that need a user, and Primary and PublicHost stay null
 * until IsDAVServer has run.
 */
namespace ElriBex.Telbevio.Connection {
	using System;
	using System.Collections;
	using System.Collections.Specialized;
	using System.IO;
	using System.Net;
	using System.Security;
	using System.Text;
	using System.Xml;
	using ElriBex.Telbevio.Connection.Container;
	using ElriBex.Telbevio.Connection.Exceptions;
	using ElriBex.Telbevio.Connection.Log;

	/// <summary>
	/// WebDAV(Telbevio)サーバとの接続。認証、プロキシ、証明書、クッキーを付けて要求を送り、失敗を例外に変換します。
	/// </summary>
	public class WebDAVConnection {
		/// <summary>
		/// Telbevio独自プロパティの名前空間
		/// </summary>
		public const string TELBEVIO_NAMESPACE = "http://www.elribex.co.jp/telbevio/";

		/// <summary>
		/// Static, so it is shared by every instance; CreateRequest reads it for each new request,
		/// and a change applies to all later requests of all connections.
		/// </summary>
		private static string userAgent = "Telbevio";
		public static string UserAgent { get { return userAgent; } set { userAgent = value; } }

		private CustomCertificatePolicy policy;
		private LogManager log;
		private WebProxy proxy;
		/// <summary>
		/// Starts with an empty user name, so CreateRequest sends no Authorization header until
		/// AddCredential replaces this object.
		/// </summary>
		private NetworkCredential credential = new NetworkCredential("", "");
		/// <summary>
		/// Send replaces this whole collection whenever a response carries at least one cookie, and
		/// CreateRequest copies it into a fresh container for each request. Each request therefore
		/// presents the cookies of the most recent response that set any.
		/// </summary>
		private CookieCollection lastCookie = new CookieCollection();
		private string encryptKey;
		private Version httpVersion = new Version(1, 1);
		/// <summary>
		/// Read only inside AddCredential, so it must be set before that call to change the stored
		/// user name.
		/// </summary>
		private bool userToLower;
		private long uploadDivideSize;
		private string cookieURI;
		/// <summary>
		/// Zero or below keeps the request's default timeout in IsDAVServer; a positive value is
		/// used as the timeout in milliseconds.
		/// </summary>
		private int optionsTimeOut = -1;
		private object syncObject = new object();
		private string primary;
		private string publicHost;

		/// <summary>
		/// Passes a null proxy, so the main constructor substitutes an empty WebProxy.
		/// </summary>
		public WebDAVConnection(CustomCertificatePolicy policy, LogManager log, string name) : this(policy, log, null, name) {
		}

		/// <param name="name">ログを出力するlog4netリポジトリ名</param>
		public WebDAVConnection(CustomCertificatePolicy policy, LogManager log, WebProxy proxy, string name) {
			this.policy = policy;
			this.log = log;
			// A proxy object is always present, so AddProxyCredential and CreateRequest use it
			// without null checks; an empty WebProxy has a null Address, so no Proxy-Authorization
			// header is added for it.
			this.proxy = proxy != null ? proxy : new WebProxy();
			// A null log throws here, so a LogManager is required.
			log.Repository = name;
		}

		public CustomCertificatePolicy CertificatePolicy { get { return policy; } }
		public LogManager LogManager { get { return log; } }
		public NetworkCredential Credential { get { return credential; } }
		public WebProxy Proxy { get { return proxy; } }
		public CookieCollection LastCookie { get { return lastCookie; } }
		public string EncryptKey { get { return encryptKey; } set { encryptKey = value; } }
		public Version HttpVersion { get { return httpVersion; } set { httpVersion = value; } }
		public bool UserToLower { get { return userToLower; } set { userToLower = value; } }
		public long UploadDivideSize { get { return uploadDivideSize; } set { uploadDivideSize = value; } }
		public string CookieURI { get { return cookieURI; } set { cookieURI = value; } }
		public int OptionsTimeOut { get { return optionsTimeOut; } set { optionsTimeOut = value; } }
		public object SyncObject { get { return syncObject; } }

		/// <summary>
		/// サーバがOPTIONSのX-NG-PRIMARYで返したプライマリフォルダ
		/// </summary>
		public string Primary { get { return primary; } }

		/// <summary>
		/// サーバがOPTIONSのX-NG-PUBLIC-HOSTで返した公開ホスト
		/// </summary>
		public string PublicHost { get { return publicHost; } }

		/// <summary>
		/// サインインしたユーザID
		/// </summary>
		public string User { get { return credential.UserName; } }

		public void AddCredential(AuthInfomation auth) {
			// Replaces the credential object instead of changing it, so a NetworkCredential
			// obtained earlier from Credential keeps the old values. When UserToLower is true,
			// auth.UsrAcc must not be null.
			credential = new NetworkCredential(userToLower ? auth.UsrAcc.ToLower() : auth.UsrAcc, auth.Password);
		}

		public void AddProxyCredential(AuthInfomation auth) {
			// Has an effect only when the proxy has an Address; see CreateRequest.
			proxy.Credentials = new NetworkCredential(auth.UsrAcc, auth.Password);
		}

		/// <summary>
		/// パス中の${user}をユーザIDに置き換えます。
		/// </summary>
		public string ReplaceUserPath(string path) {
			// Replaces every occurrence; with User "u1", "/home/${user}/docs" becomes
			// "/home/u1/docs".
			return path.Replace("${user}", User);
		}

		/// <summary>
		/// スキームとホストを残し、パスの各部分をパーセントエンコードします。
		/// </summary>
		public static string URLEncode(string url) {
			int pos = PathStart(url);
			if (pos < 0) {
				return url;
			}
			// The empty first segment before the leading slash keeps that slash when the segments
			// are joined again.
			string[] segments = url.Substring(pos).Split('/');
			for (int i = 0; i < segments.Length; i++) {
				segments[i] = Uri.EscapeDataString(segments[i]);
			}
			return url.Substring(0, pos) + string.Join("/", segments);
		}

		/// <summary>
		/// スキームとホストの後ろ、パスが始まる位置。無ければ-1。
		/// </summary>
		private static int PathStart(string url) {
			int start = url.IndexOf("://");
			return url.IndexOf('/', start < 0 ? 0 : start + 3);
		}

		public static string URLDecode(string url) {
			return Uri.UnescapeDataString(url);
		}

		public static string RemoveLastSlash(string path) {
			return path.EndsWith("/") ? path.Substring(0, path.Length - 1) : path;
		}

		/// <summary>
		/// WebDAVサーバ(クラス1)ならtrue
		/// </summary>
		public bool IsDAVServer(string url) {
			// A failed request throws through Send rather than returning false.
			HttpWebRequest request = CreateRequest("OPTIONS", url);
			if (optionsTimeOut > 0) {
				request.Timeout = optionsTimeOut;
			}
			using (HttpWebResponse response = Send(request, null)) {
				// Both values are overwritten on every call, with null when the header is absent.
				primary = response.Headers["X-NG-PRIMARY"];
				publicHost = response.Headers["X-NG-PUBLIC-HOST"];
				string dav = response.Headers["DAV"];
				if (dav != null) {
					// A header such as "1, 2" yields true, because each item is trimmed before
					// comparing.
					foreach (string c in dav.Split(',')) {
						if (c.Trim() == "1") {
							return true;
						}
					}
				}
				return false;
			}
		}

		/// <summary>
		/// フォルダと直下の全プロパティ(PROPFIND Depth 1)の応答を返します。呼び出し側が閉じます。
		/// </summary>
		public HttpWebResponse GetCollectionProperty(string path) {
			// Passing a null prop makes Propfind ask for allprop; the caller must dispose the
			// response.
			return Propfind(path, "1", null);
		}

		/// <summary>
		/// 1つのプロパティの値。無ければnull。
		/// </summary>
		public string GetItemProperty(string path, string name, string ns) {
			bool serverFolderReadOnly;
			// Only the first table entry is read, which suits Depth 0 where one response is
			// expected. The result is null when the property did not come back with status 200.
			foreach (Hashtable props in GetProperties(path, "0", name, ns, out serverFolderReadOnly).Values) {
				return (string)props[name];
			}
			return null;
		}

		/// <summary>
		/// PROPFINDの結果。キーはエスケープを戻した完全URL(末尾の/なし)、値はローカル名をキーにしたプロパティ。
		/// </summary>
		/// <param name="serverFolderReadOnly">サーバが X-NG-CHECK-WRITABLE: false を返した</param>
		public Hashtable GetProperties(string path, string depth, string name, string ns, out bool serverFolderReadOnly) {
			XmlDocument doc = new XmlDocument();
			// The name is inserted as an element name without escaping, so it must be a valid XML
			// name; only the namespace is escaped.
			using (HttpWebResponse response = Propfind(path, depth, name == null ? null : "<D:prop><N:" + name + " xmlns:N=\"" + SecurityElement.Escape(ns) + "\"/></D:prop>")) {
				// Only the exact lowercase text "false" sets the flag.
				serverFolderReadOnly = response.Headers["X-NG-CHECK-WRITABLE"] == "false";
				using (Stream stream = response.GetResponseStream()) {
					doc.Load(stream);
				}
			}
			int pos = PathStart(path);
			string origin = pos < 0 ? path : path.Substring(0, pos);
			Hashtable list = new Hashtable();
			// Matching on local-name() accepts any namespace prefix the server uses.
			foreach (XmlNode res in doc.SelectNodes("//*[local-name()='response']")) {
				string href = null;
				Hashtable props = new Hashtable();
				foreach (XmlNode child in res.ChildNodes) {
					if (child.LocalName == "href") {
						href = child.InnerText.Trim();
					} else if (child.LocalName == "propstat" && child.InnerXml.Contains(" 200 ")) {
						foreach (XmlNode prop in child.SelectNodes("*[local-name()='prop']/*")) {
							// Properties with child elements, such as resourcetype and
							// lockdiscovery, keep their whole XML so callers can search or reparse
							// it; the others keep their text.
							props[prop.LocalName] = prop.SelectSingleNode("*") != null ? prop.OuterXml : prop.InnerText;
						}
					}
				}
				if (href == null) {
					continue;
				}
				if (href.Contains("://")) {
					href = href.Substring(PathStart(href));
				}
				list[RemoveLastSlash(origin + URLDecode(href))] = props;
			}
			return list;
		}

		public Hashtable GetFileList(string path, string serverRoot) {
			bool serverFolderReadOnly;
			return GetFileList(path, serverRoot, out serverFolderReadOnly);
		}

		/// <summary>
		/// フォルダ直下の項目(フォルダ自身を除く)
		/// </summary>
		public Hashtable GetFileList(string path, string serverRoot, out bool serverFolderReadOnly) {
			Hashtable list = GetProperties(path, "1", null, null, out serverFolderReadOnly);
			// The path is matched as given against decoded keys, so a path with percent escapes or
			// a different host spelling leaves the folder itself in the list.
			list.Remove(RemoveLastSlash(path));
			return list;
		}

		public bool FileExsists(string path) {
			try {
				bool serverFolderReadOnly;
				// Asks for a single small property so the check costs little.
				GetProperties(path, "0", "resourcetype", "DAV:", out serverFolderReadOnly);
				return true;
			} catch (WebDAVMethodException e) {
				// Only a 404 maps to false; every other failure is rethrown.
				if (e.StatusCode == HttpStatusCode.NotFound) {
					return false;
				}
				throw;
			}
		}

		public void FileMakeDirectory(string path) {
			// The response is closed at once, so its connection can be reused.
			Send(CreateRequest("MKCOL", path), null).Close();
		}

		public void FileMove(string oldPath, string newPath, bool replace) {
			FileMove(oldPath, newPath, replace, null);
		}

		public void FileMove(string oldPath, string newPath, bool replace, LockDiscovery lockDiscovery) {
			HttpWebRequest request = CreateRequest("MOVE", oldPath);
			request.Headers.Add("Destination", URLEncode(newPath));
			// "T" lets the server replace an existing target, and "F" makes it refuse.
			request.Headers.Add("Overwrite", replace ? "T" : "F");
			if (lockDiscovery != null && !String.IsNullOrEmpty(lockDiscovery.LockToken)) {
				// A tagged If header names the source URL and the token, in the form "<url>
				// (<token>)", so a locked source can be moved.
				request.Headers.Add("If", "<" + URLEncode(oldPath) + "> (<" + lockDiscovery.LockToken + ">)");
			}
			Send(request, null).Close();
		}

		public void FileRemove(string path) {
			Send(CreateRequest("DELETE", path), null).Close();
		}

		/// <summary>
		/// ロックを取得します。currentにトークンがあればそのロックを更新します。
		/// </summary>
		public void FileLock(string path, int timeoutSeconds, bool shared, LockFileAccess access, LockFileShare share, LockDiscovery current, out LockDiscovery lockDiscovery) {
			HttpWebRequest request = CreateRequest("LOCK", path);
			// For example, 600 gives "Second-600".
			request.Headers.Add("Timeout", "Second-" + timeoutSeconds);
			request.Headers.Add("X-NG-LOCK-ACCESS", ((int)access).ToString());
			request.Headers.Add("X-NG-LOCK-SHARE", ((int)share).ToString());
			string body = null;
			// A non-empty token means refresh: the request sends only an If header and no body. A
			// new lock sends Depth 0 and a lockinfo body.
			bool refresh = current != null && !String.IsNullOrEmpty(current.LockToken);
			if (refresh) {
				request.Headers.Add("If", "(<" + current.LockToken + ">)");
			} else {
				request.Headers.Add("Depth", "0");
				// The user name is escaped because it becomes element text inside the owner
				// element.
				body = "<D:lockinfo xmlns:D=\"DAV:\"><D:lockscope><D:" + (shared ? "shared" : "exclusive") + "/></D:lockscope><D:locktype><D:write/></D:locktype><D:owner>" + SecurityElement.Escape(User) + "</D:owner></D:lockinfo>";
			}
			XmlDocument doc = new XmlDocument();
			try {
				using (HttpWebResponse response = Send(request, body))
				using (Stream stream = response.GetResponseStream()) {
					doc.Load(stream);
				}
			} catch (WebDAVMethodException e) {
				// A 412 during refresh means the token no longer matches a lock, and it is
				// reported the same way as a missing token.
				if (refresh && e.StatusCode == HttpStatusCode.PreconditionFailed) {
					throw new LockDiscoveryNullException();
				}
				throw;
			}
			lockDiscovery = new ExtendLockDiscovery(doc.DocumentElement);
			// The out value is assigned before this check, but the method throws when the server
			// returned no token.
			if (String.IsNullOrEmpty(lockDiscovery.LockToken)) {
				throw new LockDiscoveryNullException();
			}
		}

		public void FileUnlock(string path, LockDiscovery lockDiscovery) {
			// The token is checked before any request is built, so no UNLOCK is sent without one.
			if (lockDiscovery == null || String.IsNullOrEmpty(lockDiscovery.LockToken)) {
				throw new LockDiscoveryNullException();
			}
			HttpWebRequest request = CreateRequest("UNLOCK", path);
			request.Headers.Add("Lock-Token", "<" + lockDiscovery.LockToken + ">");
			Send(request, null).Close();
		}

		/// <summary>
		/// プロパティを設定(PROPPATCH)し、応答を返します。呼び出し側が閉じます。
		/// </summary>
		public HttpWebResponse PutPropertys(string path, NameValueCollection props, string ns, NameValueCollection headers) {
			HttpWebRequest request = CreateRequest("PROPPATCH", path);
			if (headers != null) {
				// Caller headers are added as they are, for example a lock If header.
				request.Headers.Add(headers);
			}
			StringBuilder body = new StringBuilder("<D:propertyupdate xmlns:D=\"DAV:\" xmlns:N=\"" + SecurityElement.Escape(ns) + "\">");
			// An empty collection sends a propertyupdate element with no set.
			if (props.Count > 0) {
				body.Append("<D:set><D:prop>");
				foreach (string name in props.Keys) {
					// Property names become element names without escaping, so each must be a
					// valid XML name; the values are escaped.
					body.Append("<N:" + name + ">" + SecurityElement.Escape(props[name]) + "</N:" + name + ">");
				}
				body.Append("</D:prop></D:set>");
			}
			body.Append("</D:propertyupdate>");
			return Send(request, body.ToString());
		}

		public void PutProperty(string path, string name, string value, string ns) {
			NameValueCollection props = new NameValueCollection();
			props.Add(name, value);
			// The response has no further use here, so it is closed at once.
			PutPropertys(path, props, ns, null).Close();
		}

		/// <summary>
		/// 期限(expireプロパティ)を設定します。期限を過ぎた項目はサーバが削除します。
		/// </summary>
		public void SetFileExpire(string path, DateTime expire) {
			// Stored as UTC in the "r" (RFC 1123) form.
			PutProperty(path, "expire", expire.ToUniversalTime().ToString("r"), TELBEVIO_NAMESPACE);
		}

		/// <summary>
		/// 容量 "使用量/総量/空き"(バイト)。無ければ空文字列。
		/// </summary>
		public string GetQuotaString(string path) {
			string quota = GetItemProperty(path, "quota", TELBEVIO_NAMESPACE);
			// Callers get an empty string instead of null when the server has no quota property.
			return quota != null ? quota : "";
		}

		protected HttpWebResponse Propfind(string path, string depth, string prop) {
			HttpWebRequest request = CreateRequest("PROPFIND", path);
			// The depth is sent as given: "0" asks for the item itself and "1" adds its direct
			// children.
			request.Headers.Add("Depth", depth);
			return Send(request, "<D:propfind xmlns:D=\"DAV:\">" + (prop != null ? prop : "<D:allprop/>") + "</D:propfind>");
		}

		/// <summary>
		/// 認証(Basic)、プロキシ、HTTPバージョン、クライアント証明書、クッキーを付けた要求を作ります。
		/// </summary>
		protected HttpWebRequest CreateRequest(string method, string url) {
			// Every URL is encoded here, so callers must pass decoded paths.
			HttpWebRequest request = (HttpWebRequest)WebRequest.Create(URLEncode(url));
			request.Method = method;
			request.ProtocolVersion = httpVersion;
			request.UserAgent = UserAgent;
			request.KeepAlive = true;
			request.Proxy = proxy;
			request.ServerCertificateValidationCallback = policy.CheckValidationResult;
			request.Headers.Add("Translate", "f");
			// The Basic header is sent with the first request instead of waiting for a 401
			// challenge.
			if (!String.IsNullOrEmpty(credential.UserName)) {
				request.Headers.Add("Authorization", Basic(credential));
			}
			NetworkCredential proxyCredential = proxy.Credentials as NetworkCredential;
			// The proxy header is sent only when a proxy address and a user name are both set.
			if (proxy.Address != null && proxyCredential != null && !String.IsNullOrEmpty(proxyCredential.UserName)) {
				request.Headers.Add("Proxy-Authorization", Basic(proxyCredential));
			}
			if (policy.ClientCertificate != null) {
				request.ClientCertificates.Add(policy.ClientCertificate);
			}
			// Each request gets a new container, filled from lastCookie.
			request.CookieContainer = new CookieContainer();
			request.CookieContainer.Add(lastCookie);
			return request;
		}

		private static string Basic(NetworkCredential credential) {
			// For example, user "u1" with password "pw" encodes "u1:pw" and gives "Basic
			// dTE6cHc=".
			return "Basic " + Convert.ToBase64String(Encoding.Default.GetBytes(credential.UserName + ":" + credential.Password));
		}

		/// <summary>
		/// 要求を送り応答を返します。失敗はWebDAVExceptionの派生例外に変換します。
		/// </summary>
		protected HttpWebResponse Send(HttpWebRequest request, string body) {
			try {
				log.WriteLog(request);
				if (body != null) {
					// An XML declaration is always prepended. ContentLength counts UTF-8 bytes, so
					// a non-ASCII character counts for more than one.
					byte[] data = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?>" + body);
					request.ContentType = "text/xml; charset=\"utf-8\"";
					request.ContentLength = data.Length;
					using (Stream stream = request.GetRequestStream()) {
						stream.Write(data, 0, data.Length);
					}
				}
				// Any non-success status arrives as a WebException and goes to the catch below.
				HttpWebResponse response = (HttpWebResponse)request.GetResponse();
				log.WriteLog(response);
				if (response.Cookies.Count > 0) {
					lastCookie = response.Cookies;
				}
				return response;
			} catch (WebException e) {
				log.WriteLog(e);
				HttpWebResponse response = e.Response as HttpWebResponse;
				if (response != null) {
					// 接続を再利用できるよう本文を読み捨てる
					using (StreamReader reader = new StreamReader(response.GetResponseStream())) {
						reader.ReadToEnd();
					}
				}
				switch (e.Status) {
					case WebExceptionStatus.TrustFailure:
					case WebExceptionStatus.SecureChannelFailure:
						// A TLS failure becomes TrustFailureException only when the certificate
						// policy recorded a problem; otherwise it falls through to the general
						// WebDAVException below.
						if (policy.LastProblem != CustomCertificatePolicy.Problem.None) {
							throw new TrustFailureException(e);
						}
						break;
					case WebExceptionStatus.ConnectFailure:
					case WebExceptionStatus.NameResolutionFailure:
					case WebExceptionStatus.ProxyNameResolutionFailure:
					case WebExceptionStatus.Timeout:
						throw new ConnectFailureException(e);
					case WebExceptionStatus.KeepAliveFailure:
						throw new KeepAliveFailureException(e);
					case WebExceptionStatus.ConnectionClosed:
						throw new ConnectionClosedException(e.Message, e);
					case WebExceptionStatus.ProtocolError:
						// 401 carries the server's X-NG-REASON header into the exception; other
						// statuses fall through to the method-specific exceptions.
						switch ((int)response.StatusCode) {
							case 401:
								throw new UnauthorizedException(response.Headers["X-NG-REASON"], e);
							case 407:
								throw new ProxyAuthenticationRequiredException();
							case 500:
								throw new InternalServerErrorException(e);
						}
						// DELETE failures get their own type so callers can tell them apart.
						if (request.Method == "DELETE") {
							throw new DeleteMethodException(request.RequestUri.ToString(), e.Message, e);
						}
						throw new WebDAVMethodException(request.RequestUri.ToString(), e.Message, e);
				}
				// Any status not handled above ends as a plain WebDAVException.
				throw new WebDAVException(e.Message, e);
			}
		}
	}
}
