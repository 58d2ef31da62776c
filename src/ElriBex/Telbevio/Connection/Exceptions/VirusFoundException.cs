namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// ウイルスが検出された(ステータスコード：415)例外の定義です。
	/// </summary>
	[Serializable()]
	public class VirusFoundException : WebDAVException {
		/// <summary>
		/// このインスタンスの初期化を行います。
		/// </summary>
		public VirusFoundException() : base(ResourceMessage.GetMessage(typeof(VirusFoundException), 1)) {
		}

		/// <summary>
		/// メッセージを指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		public VirusFoundException(string message) : base(message) {
		}
	}
}
