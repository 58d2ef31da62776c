namespace ElriBex.Telbevio.Connection.Container {
	using System;

	/// <summary>
	/// ロックしたファイルの共有モード(System.IO.FileShareと同じ値)
	/// </summary>
	[Flags]
	public enum LockFileShare {
		None = 0,
		Read = 1,
		Write = 2,
		ReadWrite = 3,
		Delete = 4,
	}
}
