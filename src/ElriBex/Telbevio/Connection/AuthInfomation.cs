namespace ElriBex.Telbevio.Connection {
	/// <summary>
	/// 認証情報
	/// </summary>
	public class AuthInfomation {
		private string usrAcc = "";
		private string password = "";
		private string requestUri;
		private AuthType authType = AuthType.Basic;

		/// <summary>
		/// ユーザID
		/// </summary>
		public string UsrAcc { get { return usrAcc; } set { usrAcc = value; } }

		/// <summary>
		/// パスワード
		/// </summary>
		public string Password { get { return password; } set { password = value; } }

		/// <summary>
		/// 認証を行うURI
		/// </summary>
		public string RequestUri { get { return requestUri; } set { requestUri = value; } }

		/// <summary>
		/// 認証方式
		/// </summary>
		public AuthType AuthType { get { return authType; } set { authType = value; } }
	}
}
