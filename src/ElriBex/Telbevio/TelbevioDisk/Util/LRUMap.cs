using System.Collections.Generic;

namespace ElriBex.Telbevio.TelbevioDisk.Util {
	/// <summary>
	/// 容量を超えると最も長く使われていない項目を捨てるマップ
	/// </summary>
	public class LRUMap {
		protected int capacity;
		protected Dictionary<object, LinkedListNode<KeyValuePair<object, object>>> map = new Dictionary<object, LinkedListNode<KeyValuePair<object, object>>>();
		/// <summary>
		/// 先頭が最近使われた項目
		/// </summary>
		protected LinkedList<KeyValuePair<object, object>> order = new LinkedList<KeyValuePair<object, object>>();

		public LRUMap(int capacity) {
			this.capacity = capacity;
		}

		/// <summary>
		/// 無ければnull。見つかった項目は最近使われたものになります。
		/// </summary>
		public object this[object key] {
			get {
				LinkedListNode<KeyValuePair<object, object>> node;
				if (!map.TryGetValue(key, out node)) {
					return null;
				}
				order.Remove(node);
				order.AddFirst(node);
				return node.Value.Value;
			}
		}

		public void Add(object key, object value) {
			Remove(key);
			map[key] = order.AddFirst(new KeyValuePair<object, object>(key, value));
			if (order.Count > capacity) {
				map.Remove(order.Last.Value.Key);
				order.RemoveLast();
			}
		}

		public void Remove(object key) {
			LinkedListNode<KeyValuePair<object, object>> node;
			if (map.TryGetValue(key, out node)) {
				order.Remove(node);
				map.Remove(key);
			}
		}
	}
}
