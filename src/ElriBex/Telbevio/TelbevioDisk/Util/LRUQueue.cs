using System.Collections.Generic;

namespace ElriBex.Telbevio.TelbevioDisk.Util {
	/// <summary>
	/// 0～capacity-1 の枠に項目を割り当てるキュー。空きが無ければ最も長く使われていない枠を追い出して再利用します。
	/// </summary>
	public class LRUQueue {
		public delegate void PushOutEventHandler(object o);

		/// <summary>
		/// 枠から追い出された項目を通知します。
		/// </summary>
		public event PushOutEventHandler PushOut;

		protected object[] slots;
		protected Dictionary<int, LinkedListNode<int>> used = new Dictionary<int, LinkedListNode<int>>();
		/// <summary>
		/// 先頭が最近使われた枠
		/// </summary>
		protected LinkedList<int> order = new LinkedList<int>();
		protected Stack<int> free = new Stack<int>();

		public LRUQueue(int capacity) {
			slots = new object[capacity];
			for (int i = capacity - 1; i >= 0; i--) {
				free.Push(i);
			}
		}

		/// <summary>
		/// 項目を枠に入れ、その枠番号を返します。
		/// </summary>
		public int AddQueue(object o) {
			int index;
			if (free.Count > 0) {
				index = free.Pop();
			} else {
				index = order.Last.Value;
				object pushed = slots[index];
				RemoveQueue(index);
				free.Pop();
				if (PushOut != null) {
					PushOut(pushed);
				}
			}
			slots[index] = o;
			used[index] = order.AddFirst(index);
			return index;
		}

		public void RemoveQueue(int index) {
			LinkedListNode<int> node;
			if (used.TryGetValue(index, out node)) {
				order.Remove(node);
				used.Remove(index);
				slots[index] = null;
				free.Push(index);
			}
		}

		/// <summary>
		/// 枠を最近使われたものにします。
		/// </summary>
		public void Hit(int index) {
			LinkedListNode<int> node;
			if (used.TryGetValue(index, out node)) {
				order.Remove(node);
				order.AddFirst(node);
			}
		}

		public object Peek(int index) {
			return slots[index];
		}

		/// <summary>
		/// 使用中の枠番号
		/// </summary>
		public ICollection<int> Keys {
			get { return used.Keys; }
		}
	}
}
