namespace ElriBex.Telbevio.Connection.Thread {
	using System;
	using System.Collections;
	using System.Net;
	using ElriBex.Telbevio.Connection.Log;

	/// <summary>
	/// ファイル転送(DownloadとUpload)の基底クラス
	/// </summary>
	public class FileTransferThread {
		protected CustomCertificatePolicy policy;
		protected LogManager log;
		protected NetworkCredential myCredentialCache;
		protected bool isTelbevio;
		protected WebProxy proxy;
		protected string encryptKey;
		protected long sentbyte;
		protected ArrayList errors;
		protected bool cancel;
		protected Version httpVersion = new Version(1, 1);
		private System.Threading.Thread thread;

		/// <summary>
		/// 暗号化鍵
		/// </summary>
		public string EncryptKey { get { return encryptKey; } set { encryptKey = value; } }

		/// <summary>
		/// HTTPのバージョン
		/// </summary>
		public Version HttpVersion { get { return httpVersion; } set { httpVersion = value; } }

		/// <summary>
		/// 転送済みバイト数
		/// </summary>
		public long SentByte { get { return sentbyte; } }

		/// <summary>
		/// 発生したエラー(成功時はnull)
		/// </summary>
		public ArrayList Errors { get { return errors; } set { errors = value; } }

		/// <summary>
		/// 転送を実行するスレッド
		/// </summary>
		public System.Threading.Thread Thread { get { return thread; } set { thread = value; } }

		protected void AddRange(HttpWebRequest request, long from, long to) {
			request.AddRange(from, to);
		}

		protected void AddRange(HttpWebRequest request, long from) {
			request.AddRange(from);
		}
	}
}
