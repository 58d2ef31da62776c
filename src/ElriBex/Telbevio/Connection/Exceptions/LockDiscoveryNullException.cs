namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// ロック情報(ロックトークン)が得られなかった例外の定義です。
	/// </summary>
	[Serializable()]
	public class LockDiscoveryNullException : WebDAVException {
		/// <summary>
		/// このインスタンスの初期化を行います。
		/// </summary>
		public LockDiscoveryNullException() : base(ResourceMessage.GetMessage(typeof(LockDiscoveryNullException), 1)) {
		}
	}
}
