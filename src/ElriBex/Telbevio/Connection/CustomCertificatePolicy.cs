namespace ElriBex.Telbevio.Connection {
	using System;
	using System.Net.Security;
	using System.Security.Cryptography.X509Certificates;

	/// <summary>
	/// サーバ証明書の検証を行い、設定で許可された種類のエラーだけを受け入れます。
	/// </summary>
	public class CustomCertificatePolicy {
		/// <summary>
		/// 証明書の問題の種類
		/// </summary>
		[Flags]
		public enum Problem {
			None = 0,
			Expired = 1,
			UntrustRoot = 2,
			WrongUsage = 4,
		}

		private X509Certificate clientCertificate;
		private bool expired;
		private bool untrustRoot;
		private bool wrongUsage;
		private string serverURL;
		private Problem lastProblem = Problem.None;

		/// <summary>
		/// クライアント証明書
		/// </summary>
		public X509Certificate ClientCertificate { get { return clientCertificate; } set { clientCertificate = value; } }

		/// <summary>
		/// 有効期限切れの証明書を受け入れる
		/// </summary>
		public bool Expired { get { return expired; } set { expired = value; } }

		/// <summary>
		/// 信頼されていないルートの証明書を受け入れる
		/// </summary>
		public bool UntrustRoot { get { return untrustRoot; } set { untrustRoot = value; } }

		/// <summary>
		/// 名前・用途の違う証明書を受け入れる
		/// </summary>
		public bool WrongUsage { get { return wrongUsage; } set { wrongUsage = value; } }

		/// <summary>
		/// 接続先のURL
		/// </summary>
		public string ServerURL { get { return serverURL; } set { serverURL = value; } }

		/// <summary>
		/// 最後に拒否した証明書の問題
		/// </summary>
		public Problem LastProblem { get { return lastProblem; } }

		/// <summary>
		/// サーバ証明書の検証(HttpWebRequest.ServerCertificateValidationCallback)
		/// </summary>
		public bool CheckValidationResult(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors errors) {
			Problem problem = Problem.None;
			if ((errors & SslPolicyErrors.RemoteCertificateNameMismatch) != 0) {
				problem |= Problem.WrongUsage;
			}
			if (certificate != null) {
				X509Certificate2 cert = new X509Certificate2(certificate);
				if (DateTime.Now > cert.NotAfter || DateTime.Now < cert.NotBefore) {
					problem |= Problem.Expired;
				}
			}
			if ((errors & (SslPolicyErrors.RemoteCertificateChainErrors | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0) {
				// 期限切れだけが原因のチェーンエラーはルートの問題に数えない
				bool onlyTime = chain != null && chain.ChainStatus.Length > 0;
				foreach (X509ChainStatus status in (chain != null ? chain.ChainStatus : new X509ChainStatus[0])) {
					onlyTime &= (status.Status & ~X509ChainStatusFlags.NotTimeValid) == X509ChainStatusFlags.NoError;
				}
				if (!onlyTime) {
					problem |= Problem.UntrustRoot;
				}
			}
			if (((problem & Problem.Expired) != 0 && !expired)
				|| ((problem & Problem.UntrustRoot) != 0 && !untrustRoot)
				|| ((problem & Problem.WrongUsage) != 0 && !wrongUsage)) {
				lastProblem = problem;
				return false;
			}
			lastProblem = Problem.None;
			return true;
		}
	}
}
