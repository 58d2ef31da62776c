namespace ElriBex.Telbevio.Connection.Container {
	using System;
	using System.Xml;

	/// <summary>
	/// アクセス種別と共有モードを含むロック情報
	/// </summary>
	public class ExtendLockDiscovery : LockDiscovery {
		private LockFileAccess lockFileAccess;
		private LockFileShare lockFileShare;

		public LockFileAccess LockFileAccess { get { return lockFileAccess; } set { lockFileAccess = value; } }
		public LockFileShare LockFileShare { get { return lockFileShare; } set { lockFileShare = value; } }

		/// <summary>
		/// ロックトークンが無い
		/// </summary>
		public bool IsEmpty { get { return String.IsNullOrEmpty(lockToken); } }

		public ExtendLockDiscovery() {
		}

		public ExtendLockDiscovery(XmlNode node) : base(node) {
		}

		/// <summary>
		/// サーバがX-NG-LOCK-ACCESS/SHAREで受け取った値(lockfileaccess、lockfileshare要素)
		/// </summary>
		protected override void Read(XmlNode child) {
			if (child.LocalName == "lockfileaccess") {
				lockFileAccess = (LockFileAccess)int.Parse(child.InnerText);
			} else if (child.LocalName == "lockfileshare") {
				lockFileShare = (LockFileShare)int.Parse(child.InnerText);
			}
		}
	}
}
