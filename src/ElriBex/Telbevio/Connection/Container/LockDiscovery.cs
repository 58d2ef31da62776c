namespace ElriBex.Telbevio.Connection.Container {
	using System.Xml;

	/// <summary>
	/// サーバのロック情報(lockdiscovery)
	/// </summary>
	public class LockDiscovery {
		protected string lockToken;
		protected string lockScope;

		/// <summary>
		/// ロックトークン(ロックが無ければnull)
		/// </summary>
		public string LockToken { get { return lockToken; } }

		/// <summary>
		/// "exclusive" または "shared"
		/// </summary>
		public string LockScope { get { return lockScope; } }

		public LockDiscovery() {
		}

		/// <summary>
		/// lockdiscovery要素(またはそれを含む要素)のactivelockから読み込みます。
		/// </summary>
		public LockDiscovery(XmlNode node) {
			foreach (XmlNode active in node.SelectNodes("descendant-or-self::*[local-name()='activelock']")) {
				foreach (XmlNode child in active.ChildNodes) {
					if (child.LocalName == "locktoken") {
						lockToken = child.InnerText.Trim();
					} else if (child.LocalName == "lockscope" && child.FirstChild != null) {
						lockScope = child.FirstChild.LocalName;
					} else {
						Read(child);
					}
				}
				break;
			}
		}

		/// <summary>
		/// activelockのその他の子要素を読み込みます。
		/// </summary>
		protected virtual void Read(XmlNode child) {
		}
	}
}
