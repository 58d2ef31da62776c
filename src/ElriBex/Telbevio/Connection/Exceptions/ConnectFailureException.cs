namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// サーバへ接続できなかった(接続失敗・タイムアウト)例外の定義です。
	/// </summary>
	[Serializable()]
	public class ConnectFailureException : RecoverableErrorException {
		/// <summary>
		/// 内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public ConnectFailureException(Exception innerException) : base(ResourceMessage.GetMessage(typeof(ConnectFailureException), 1), innerException) {
		}
	}
}
