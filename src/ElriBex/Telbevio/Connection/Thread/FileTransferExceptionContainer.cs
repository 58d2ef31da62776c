namespace ElriBex.Telbevio.Connection.Thread {
	using System;

	/// <summary>
	/// 転送失敗時に保持するオブジェクト
	/// </summary>
	public class FileTransferExceptionContainer {
		private string path;
		private string source;
		private Exception exception;

		/// <param name="path">転送したファイルのパス</param>
		/// <param name="source">失敗した処理</param>
		/// <param name="e">発生した例外</param>
		public FileTransferExceptionContainer(string path, string source, Exception e) {
			this.path = path;
			this.source = source;
			this.exception = e;
		}

		public Exception Exception { get { return exception; } }

		public override string ToString() {
			return source + ":" + path + ":" + exception.Message;
		}
	}
}
