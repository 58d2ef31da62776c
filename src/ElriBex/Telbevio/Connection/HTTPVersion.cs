namespace ElriBex.Telbevio.Connection {
	/// <summary>
	/// 使用するHTTPのバージョン(設定ファイルには数値で保存されます)
	/// </summary>
	public enum HTTPVersion {
		Auto = 0,
		VER10 = 1,
		VER11 = 2,
	}
}
