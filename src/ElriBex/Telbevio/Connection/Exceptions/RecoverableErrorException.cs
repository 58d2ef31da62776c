namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;

	/// <summary>
	/// 再試行で回復する可能性のある例外の定義です。
	/// </summary>
	[Serializable()]
	public class RecoverableErrorException : WebDAVException {
		/// <summary>
		/// メッセージを指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		public RecoverableErrorException(string message) : base(message) {
		}

		/// <summary>
		/// メッセージと内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public RecoverableErrorException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
