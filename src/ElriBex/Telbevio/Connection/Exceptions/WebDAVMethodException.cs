namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using System.Net;

	/// <summary>
	/// WebDAVメソッドがエラーステータスを返した例外の定義です。
	/// </summary>
	[Serializable()]
	public class WebDAVMethodException : WebDAVException {
		/// <summary>
		/// リクエストURI
		/// </summary>
		private string requestUri;
		public string RequestUri {
			get {
				return requestUri;
			}
		}

		/// <summary>
		/// メソッドの名称を取得します。
		/// </summary>
		public virtual string Method {
			get {
				HttpWebResponse response = Response;
				return response != null ? response.Method : null;
			}
		}

		/// <summary>
		/// 内部例外(WebException)の応答のステータスコードを取得します。応答が無ければ0。
		/// </summary>
		public HttpStatusCode StatusCode {
			get {
				HttpWebResponse response = Response;
				return response != null ? response.StatusCode : 0;
			}
		}

		private HttpWebResponse Response {
			get {
				WebException e = InnerException as WebException;
				return e != null ? e.Response as HttpWebResponse : null;
			}
		}

		/// <summary>
		/// リクエストURIとメッセージと内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="requestUri">リクエストURI</param>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public WebDAVMethodException(string requestUri, string message, Exception innerException) : base(message, innerException) {
			this.requestUri = requestUri;
		}

		/// <summary>
		/// リクエストURIとメッセージを指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="requestUri">リクエストURI</param>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		public WebDAVMethodException(string requestUri, string message) : base(message) {
			this.requestUri = requestUri;
		}

		/// <summary>
		/// リクエストURIを指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="requestUri">リクエストURI</param>
		public WebDAVMethodException(string requestUri) : base(requestUri) {
			this.requestUri = requestUri;
		}
	}
}
