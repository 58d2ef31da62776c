namespace ElriBex.Telbevio.Connection {
	/// <summary>
	/// 認証方式(設定ファイルには数値で保存されます)
	/// </summary>
	public enum AuthType {
		Basic = 0,
	}
}
