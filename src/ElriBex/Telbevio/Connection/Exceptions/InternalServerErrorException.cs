namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// サーバ内部エラー(ステータスコード：500)例外の定義です。
	/// </summary>
	[Serializable()]
	public class InternalServerErrorException : WebDAVException {
		/// <summary>
		/// 内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public InternalServerErrorException(Exception innerException) : base(ResourceMessage.GetMessage(typeof(InternalServerErrorException), 1), innerException) {
		}
	}
}
