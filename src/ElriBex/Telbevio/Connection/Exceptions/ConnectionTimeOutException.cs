namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// 転送が進まずタイムアウトした例外の定義です。
	/// </summary>
	[Serializable()]
	public class ConnectionTimeOutException : WebDAVException {
		/// <summary>
		/// このインスタンスの初期化を行います。
		/// </summary>
		public ConnectionTimeOutException() : base(ResourceMessage.GetMessage(typeof(ConnectionTimeOutException), 1)) {
		}
	}
}
