namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;

	/// <summary>
	/// PUTメソッドの発生した例外の定義です。
	/// </summary>
	[Serializable()]
	public class PutException : WebDAVMethodException {
		/// <summary>
		/// メソッドの名称を取得します。
		/// </summary>
		public override string Method {
			get {
				return "PUT";
			}
		}

		/// <summary>
		/// アップロードしたファイルとメッセージと内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="path">アップロードしたファイル</param>
		/// <param name="message">例外の発生を説明するエラー メッセージ</param>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public PutException(string path, string message, Exception innerException) : base(path, message, innerException) {
		}
	}
}
