namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// Keep-Alive接続が切断された例外の定義です。
	/// </summary>
	[Serializable()]
	public class KeepAliveFailureException : RecoverableErrorException {
		/// <summary>
		/// 内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public KeepAliveFailureException(Exception innerException) : base(ResourceMessage.GetMessage(typeof(KeepAliveFailureException), 1), innerException) {
		}
	}
}
