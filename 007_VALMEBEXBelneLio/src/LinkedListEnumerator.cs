using System;
using System.Collections;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Walks a <see cref="LinkedList{T}"/> from a first node; the current node may be removed while walking.
	/// </summary>
	/// <typeparam name="T">The item type.</typeparam>
	public class LinkedListEnumerator<T> : IEnumerator<T> where T : class
	{
		private LinkedListNode<T> _First;
		private LinkedListNode<T> _Next;
		private bool _Started;

		/// <summary>
		/// Gets the current node.
		/// </summary>
		public LinkedListNode<T> CurrentNode { get; private set; }

		/// <summary>
		/// Gets the current value.
		/// </summary>
		public T Current
		{
			// Null before the first MoveNext and after the walk has ended.
			get { return CurrentNode == null ? null : CurrentNode.Value; }
		}

		object IEnumerator.Current
		{
			get { return Current; }
		}

		public LinkedListEnumerator(LinkedListNode<T> first)
		{
			_First = first;
		}

		public bool MoveNext()
		{
			// The first call yields the first node; later calls follow the successor saved on the
			// previous call.
			if (!_Started)
			{
				_Started = true;
				CurrentNode = _First;
			}
			else
			{
				CurrentNode = _Next;
			}
			// remember the successor now, so removing the current node doesn't end the walk
			_Next = CurrentNode == null ? null : CurrentNode.Next;
			return CurrentNode != null;
		}

		public void Reset()
		{
			// A later walk starts again at the node given to the constructor, even if that node
			// has since been removed.
			_Started = false;
			_Next = null;
			CurrentNode = null;
		}

		public void Dispose()
		{
		}
	}
}
