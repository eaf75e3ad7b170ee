using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// A doubly linked list. Offers value-based removal, so don't use if duplicates are a concern.
    /// </summary>
    /// <typeparam name="T">The item type.</typeparam>
    public class LinkedList<T> where T : class
    {
        /// <summary>
        /// The count.
        /// </summary>
        private int _Count = 0;

        /// <summary>
        /// The first node.
        /// </summary>
        /// <value>The first node.</value>
        public LinkedListNode<T> First { get; private set; }

        /// <summary>
        /// The last node.
        /// </summary>
        /// <value>The last node.</value>
        public LinkedListNode<T> Last { get; private set; }

        /// <summary>
        /// The count.
        /// </summary>
        /// <value>The count.</value>
        public int Count
        {
            get { return _Count; }
        }

        /// <summary>
        /// Adds the specified value to the first position in the list.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The node.</returns>
        public LinkedListNode<T> AddFirst(T value)
        {
            // With an empty list the single new node is both First and Last, and the count is set
            // to 1 directly. Otherwise the insert goes through AddBeforeNode so that the linking
            // and counting live in one place.
            if (First == null)
            {
                First = new LinkedListNode<T>(value);
                Last = First;
                _Count = 1;
                return First;
            }
            else
            {
                return AddBeforeNode(First, value);
            }
        }

        /// <summary>
        /// Adds the specified value to the last position in the list.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>The node.</returns>
        public LinkedListNode<T> AddLast(T value)
        {
            // This mirrors AddFirst. An empty list gets a single node that is both First and Last,
            // and anything else goes through AddAfterNode.
            if (Last == null)
            {
                Last = new LinkedListNode<T>(value);
                First = Last;
                _Count = 1;
                return Last;
            }
            else
            {
                return AddAfterNode(Last, value);
            }
        }

        /// <summary>
        /// Removes the first node.
        /// </summary>
        /// <returns>The success of the operation</returns>
        public bool RemoveFirst()
        {
            return RemoveNode(First);
        }

        /// <summary>
        /// Removes the last node.
        /// </summary>
        /// <returns>The success of the operation</returns>
        public bool RemoveLast()
        {
            return RemoveNode(Last);
        }

        /// <summary>
        /// Adds the specified value before the specifed node.
        /// </summary>
        /// <param name="node">The node to add before.</param>
        /// <param name="value">The value.</param>
        /// <returns>The node.</returns>
        public LinkedListNode<T> AddBeforeNode(LinkedListNode<T> node, T value)
        {
            if (node == null)
            {
                throw new Exception("Node cannot be null.");
            }

            var n = new LinkedListNode<T>(value)
            {
                Previous = node.Previous,
                Next = node
            };

            // This has to run before node.Previous is overwritten, because it reaches the old
            // predecessor through node.Previous.
            if (node.Previous != null)
            {
                node.Previous.Next = n;
            }
            node.Previous = n;

            // If the new node has no predecessor, node was the head, so the new node takes over
            // First. Last never changes here, because node still follows it.
            if (n.Previous == null)
            {
                First = n;
            }

            _Count++;

            return n;
        }

        /// <summary>
        /// Adds the specified value after the specified node.
        /// </summary>
        /// <param name="node">The node to add after.</param>
        /// <param name="value">The value.</param>
        /// <returns>The node.</returns>
        public LinkedListNode<T> AddAfterNode(LinkedListNode<T> node, T value)
        {
            if (node == null)
            {
                throw new Exception("Node cannot be null.");
            }

            var n = new LinkedListNode<T>(value)
            {
                Previous = node,
                Next = node.Next
            };

            // This has to run before node.Next is overwritten, because it reaches the old
            // successor through node.Next.
            if (node.Next != null)
            {
                node.Next.Previous = n;
            }
            node.Next = n;

            // If the new node has no successor, node was the tail, so it becomes Last. First never
            // changes here.
            if (n.Next == null)
            {
                Last = n;
            }

            _Count++;

            return n;
        }

        /// <summary>
        /// Removes the specified value.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <remarks>This is O(n).</remarks>
        /// <returns>The success of the operation</returns>
        public bool Remove(T value)
        {
            // this is inefficient, but we don't know the item index.

            var enu = GetEnumerator();
            while (enu.MoveNext())
            {
                // With T constrained to class, == here compares references, not Equals. Only the
                // first match, counting from First, is removed.
                if (enu.Current == value)
                {
                    return RemoveNode(enu.CurrentNode);
                }
            }

            return false;
        }

        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Highly cachable.")]
        public bool RemoveNode(LinkedListNode<T> node)
        {
            // A null node returns false and leaves the list unchanged.
            if (node == null)
            {
                return false;
            }

            // the accompanying list also doesn't contain
            // the item if its next/prev are null *and*
            // the node is not the first node or the last node
            // (meaning the list could be empty)

            var next = node.Next;
            var prev = node.Previous;

            // A removed node has both links cleared, so it fails this check unless it is First or
            // Last, and a second RemoveNode on it returns false. A single-node list has both links
            // null too, but passes because its node is First.
            if (next == null
                && prev == null
                && First != node
                && Last != node)
            {
                return false;
            }

            // Head and tail are moved before the neighbours are relinked. For a single node both
            // become null, which leaves the list empty.
            if (First == node)
            {
                First = next;
            }
            if (Last == node)
            {
                Last = prev;
            }
            if (next != null)
            {
                next.Previous = prev;
            }
            if (prev != null)
            {
                prev.Next = next;
            }
            // Clearing the links is what lets the detached-node check above recognise this node
            // later.
            node.Next = null;
            node.Previous = null;
            _Count--;
            return true;
        }

        public List<T> ToList()
        {
            var list = new List<T>();

            var enu = GetEnumerator();
            while (enu.MoveNext())
            {
                list.Add(enu.Current);
            }

            return list;
        }

        /// <summary>
        /// Clears this instance.
        /// </summary>
        public void Clear()
        {
            // Nodes are removed one at a time, so every node's links are cleared. The count is
            // then forced to zero whatever the decrements left.
            while (First != null)
            {
                RemoveFirst();
            }

            _Count = 0;
        }

        /// <summary>
        /// Returns an enumerator that iterates through the collection.
        /// </summary>
        /// <returns>An enumerator that can be used to iterate through the collection.</returns>
        public LinkedListEnumerator<T> GetEnumerator()
        {
            // When the list is empty the enumerator starts at null.
            return new LinkedListEnumerator<T>(First);
        }
    }
}
