using System;

namespace ElriBex.Telbevio.TelbevioDisk.Connection
{
	/// <summary>
	/// アップロード失敗時に保持するオブジェクト
	/// </summary>
	public class UploadExceptionContainer
	{
		/// <summary>
		/// コンストラクタ
		/// </summary>
		/// <param name="srcpath">アップロード元ファイル</param>
		/// <param name="dstpath">アップロード先URL</param>
		public UploadExceptionContainer(string srcpath, string dstpath, Exception e)
		{
			// Holds one failed transfer; Upload stores these in its error list and checks the
			// first for a proxy authentication failure.
			this.srcpath = srcpath;
			this.dstpath = dstpath;
			this.e = e;
		}

		/// <summary>
		/// アップロード元ファイルを取得する(Windowsファイルパス)
		/// </summary>
		public string SrcPath
		{
			get { return srcpath; }
		}
		private string srcpath;

		/// <summary>
		/// アップロード先ファイルを取得する(WebDAVパス)
		/// </summary>
		public string DstPath
		{
			get { return dstpath; }
		}
		private string dstpath;

		/// <summary>
		/// 発生した例外を取得する
		/// </summary>
		public Exception Exception
		{
			get { return e; }
		}
		private Exception e;
	}
}
