namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using ElriBex.Common.Resource;

	/// <summary>
	/// 認証が必要(ステータスコード：401)例外の定義です。
	/// </summary>
	[Serializable()]
	public class UnauthorizedException : WebDAVException {
		/// <summary>
		/// サーバが X-NG-REASON ヘッダで返した理由(例: Password Expired)
		/// </summary>
		private string reason;
		public string Reason {
			get {
				return reason;
			}
		}

		/// <summary>
		/// 理由と内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="reason">X-NG-REASON ヘッダの値</param>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public UnauthorizedException(string reason, Exception innerException) : base(ResourceMessage.GetMessage(typeof(UnauthorizedException), 1), innerException) {
			this.reason = reason;
		}
	}
}
