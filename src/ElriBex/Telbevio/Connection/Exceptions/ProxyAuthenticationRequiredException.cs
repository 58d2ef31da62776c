namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// プロキシ認証が必要(ステータスコード：407)例外の定義です。
	/// </summary>
	[Serializable()]
	public class ProxyAuthenticationRequiredException : WebDAVException {
		/// <summary>
		/// このインスタンスの初期化を行います。
		/// </summary>
		public ProxyAuthenticationRequiredException() : base(ResourceMessage.GetMessage(typeof(ProxyAuthenticationRequiredException), 1)) {
		}
	}
}
