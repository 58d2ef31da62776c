namespace ElriBex.Telbevio.Connection.Container {
	/// <summary>
	/// ロックしたファイルのアクセス種別(System.IO.FileAccessと同じ値)
	/// </summary>
	public enum LockFileAccess {
		Read = 1,
		Write = 2,
		ReadWrite = 3,
	}
}
