namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// 容量不足(ステータスコード：507)例外の定義です。
	/// </summary>
	[Serializable()]
	public class InsufficientStorageException : WebDAVException {
		/// <summary>
		/// このインスタンスの初期化を行います。
		/// </summary>
		public InsufficientStorageException() : base(ResourceMessage.GetMessage(typeof(InsufficientStorageException), 1)) {
		}
	}
}
