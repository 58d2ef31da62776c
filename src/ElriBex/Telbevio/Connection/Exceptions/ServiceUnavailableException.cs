namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// サービス利用不可(ステータスコード：503)例外の定義です。
	/// </summary>
	[Serializable()]
	public class ServiceUnavailableException : WebDAVException {
		/// <summary>
		/// 内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public ServiceUnavailableException(Exception innerException) : base(ResourceMessage.GetMessage(typeof(ServiceUnavailableException), 1), innerException) {
		}
	}
}
