namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;

	/// <summary>
	/// WebDAV接続ライブラリの例外の基底クラスです。
	/// </summary>
	[Serializable()]
	public class WebDAVException : Exception {
		/// <summary>
		/// メッセージを指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		public WebDAVException(string message) : base(message) {
		}

		/// <summary>
		/// メッセージと内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public WebDAVException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
