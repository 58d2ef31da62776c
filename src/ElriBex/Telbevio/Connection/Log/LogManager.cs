namespace ElriBex.Telbevio.Connection.Log {
	using System;
	using System.Net;

	/// <summary>
	/// 通信ログの出力先と詳細度。ファイルへはWebDAVConnectionに渡した名前のlog4netリポジトリ(ドライブのログ)へ出力します。
	/// </summary>
	public class LogManager {
		private bool fileOption;
		private string logPath;
		private int level;
		private bool consoleOption;
		private string repository;

		/// <summary>
		/// ファイルへ出力する
		/// </summary>
		public bool FileOption { get { return fileOption; } set { fileOption = value; } }

		/// <summary>
		/// ログファイルのパス
		/// </summary>
		public string LogPath { get { return logPath; } set { logPath = value; } }

		/// <summary>
		/// ログレベル(0:Error 1:Warn 2:Info 3:Debug)
		/// </summary>
		public int Level { get { return level; } set { level = value; } }

		/// <summary>
		/// コンソールへ出力する
		/// </summary>
		public bool ConsoleOption { get { return consoleOption; } set { consoleOption = value; } }

		/// <summary>
		/// 出力先のlog4netリポジトリ名
		/// </summary>
		internal string Repository { get { return repository; } set { repository = value; } }

		public void WriteLog(string message) {
			Write(message.TrimEnd(), false);
		}

		public void WriteLog(HttpWebRequest request) {
			Write(request.Method + " " + request.RequestUri, false);
		}

		public void WriteLog(HttpWebResponse response) {
			Write((int)response.StatusCode + " " + response.StatusDescription + " " + response.Method + " " + response.ResponseUri, false);
		}

		public void WriteLog(Exception e) {
			Write(e.GetType().Name + ": " + e.Message, true);
		}

		protected void Write(string line, bool error) {
			if (consoleOption) {
				Console.WriteLine(line);
			}
			if (fileOption && repository != null) {
				try {
					log4net.ILog logger = log4net.LogManager.GetLogger(repository, "WebDAVConnection");
					if (error) {
						logger.Error(line);
					} else {
						logger.Info(line);
					}
				} catch (log4net.Core.LogException) {
					// リポジトリがまだ無い(ドライブ作成前)
				}
			}
		}
	}
}
