namespace ElriBex.Telbevio.Connection.Exceptions {
	using System;
	using System.Windows.Forms;
	using ElriBex.Common.Resource;

	/// <summary>
	/// サーバ証明書が信頼できない例外の定義です。
	/// </summary>
	[Serializable()]
	public class TrustFailureException : WebDAVException {
		/// <summary>
		/// 内部例外を指定して、このインスタンスの初期化を行います。
		/// </summary>
		/// <param name="innerException">現在の例外の原因となる例外</param>
		public TrustFailureException(Exception innerException) : base(ResourceMessage.GetMessage(typeof(TrustFailureException), 1), innerException) {
		}

		/// <summary>
		/// 証明書の問題を示して、接続を続けるかユーザに確認します。
		/// 「はい」なら該当する問題を許可する設定をpolicyに行い、trueを返します。
		/// </summary>
		/// <param name="url">接続先</param>
		/// <param name="policy">証明書の検証設定</param>
		public bool ConformConnectOnSSLWithError(string url, CustomCertificatePolicy policy) {
			CustomCertificatePolicy.Problem problem = policy.LastProblem;
			string message = string.Format(ResourceMessage.GetMessage(typeof(TrustFailureException), 2), url);
			if ((problem & CustomCertificatePolicy.Problem.Expired) != 0) {
				message += ResourceMessage.GetMessage(typeof(TrustFailureException), 3);
			}
			if ((problem & CustomCertificatePolicy.Problem.UntrustRoot) != 0) {
				message += ResourceMessage.GetMessage(typeof(TrustFailureException), 4);
			}
			if ((problem & CustomCertificatePolicy.Problem.WrongUsage) != 0) {
				message += ResourceMessage.GetMessage(typeof(TrustFailureException), 5);
			}
			message += ResourceMessage.GetMessage(typeof(TrustFailureException), 6);
			if (MessageBox.Show(message, ResourceMessage.GetMessage(typeof(TrustFailureException), 7), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) {
				return false;
			}
			policy.Expired |= (problem & CustomCertificatePolicy.Problem.Expired) != 0;
			policy.UntrustRoot |= (problem & CustomCertificatePolicy.Problem.UntrustRoot) != 0;
			policy.WrongUsage |= (problem & CustomCertificatePolicy.Problem.WrongUsage) != 0;
			return true;
		}
	}
}
