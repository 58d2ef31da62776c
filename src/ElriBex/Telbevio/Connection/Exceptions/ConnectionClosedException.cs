namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// 接続が閉じられた(ステータスコード：204)例外の定義です。
	/// </summary>
	[Serializable()]
	public class ConnectionClosedException : RecoverableErrorException {
		/// <summary>
		/// このインスタンスの初期化を行います。
		/// </summary>
		public ConnectionClosedException() : base(ResourceMessage.GetMessage(typeof(ConnectionClosedException), 1)) {
		}

		/// <summary>
		/// メッセージを指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		public ConnectionClosedException(string message) : base(message) {
		}

		/// <summary>
		/// メッセージと内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public ConnectionClosedException(string message, Exception innerException) : base(message, innerException) {
		}
	}
}
