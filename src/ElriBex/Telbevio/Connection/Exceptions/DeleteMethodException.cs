namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;

	/// <summary>
	/// DELETEメソッドの発生した例外の定義です。
	/// </summary>
	[Serializable()]
	public class DeleteMethodException : WebDAVMethodException {
		/// <summary>
		/// メソッドの名称を取得します。
		/// </summary>
		public override string Method {
			get {
				// Always the fixed WebDAV verb, whatever request URI or message the constructors
				// received, because every instance of this type describes a failed DELETE request.
				// Use the exact uppercase method name HTTP expects.
				return "DELETE";
			}
		}

		/// <summary>
		/// リクエストURIとメッセージと内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="requestUri">リクエストURI</param>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public DeleteMethodException(string requestUri, string message, Exception innerException) : base(requestUri, message, innerException) {
		}

		/// <summary>
		/// リクエストURIとメッセージを指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="requestUri">リクエストURI</param>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		public DeleteMethodException(string requestUri, string message) : base(requestUri, message) {
		}

		/// <summary>
		/// リクエストURIを指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="requestUri">リクエストURI</param>
		public DeleteMethodException(string requestUri) : base(requestUri) {
		}
	}
}
