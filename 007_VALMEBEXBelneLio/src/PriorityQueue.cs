/*
 * Keeps items in a binary min-heap stored in a flat list, ordered by the comparer supplied at
 * construction. Enqueue appends and sifts the new item up, and Dequeue moves the last item to the
 * root and sifts it down, so the item that compares Negative against the others comes out first.
 * Peek reads the root without removing it. Exists scans every slot in order.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    public class PriorityQueue<T>
    {
        private Function2<T, T, CompareResult> Comparer;
        /// <summary>
        /// Heap layout: the children of index i sit at 2i+1 and 2i+2, and its parent sits at
        /// (i-1)/2.
        /// </summary>
        private List<T> Data = new List<T>();

        public PriorityQueue(Function2<T, T, CompareResult> comparer)
        {
            Comparer = comparer;
        }

        public void Enqueue(T item)
        {
            Data.Add(item);

            var childIndex = Data.Count - 1;
            while (childIndex > 0)
            {
                // Integer division maps both children to one parent: indices 3 and 4 both give
                // (3-1)/2 = (4-1)/2 = 1.
                var parentIndex = (childIndex - 1) / 2;
                // An item only moves up while it is strictly Negative against its parent, so equal
                // items keep their places.
                if (Comparer(Data[childIndex], Data[parentIndex]) != CompareResult.Negative)
                {
                    break;
                }

                var tmp = Data[childIndex];
                Data[childIndex] = Data[parentIndex];
                Data[parentIndex] = tmp;

                childIndex = parentIndex;
            }
        }

        /// <summary>
        /// Runs in O(n) and matches by the comparer returning Equal, not by reference.
        /// </summary>
        public bool Exists(T item)
        {
            for (var i = 0; i < Data.Count; i++)
            {
                if (Comparer(Data[i], item) == CompareResult.Equal)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads Data[0] without checking Count, so on an empty queue the List indexer throws;
        /// check Count first.
        /// </summary>
        public T Dequeue()
        {
            var lastIndex = Data.Count - 1;
            var frontItem = Data[0];
            Data[0] = Data[lastIndex];
            Data.RemoveAt(lastIndex);

            // Lowers lastIndex to match the list after RemoveAt, so the loop never looks at the
            // removed slot.
            --lastIndex;
            var parentIndex = 0;
            while (true)
            {
                var childIndex = parentIndex * 2 + 1;
                if (childIndex > lastIndex)
                {
                    break;
                }

                var rightChildIndex = childIndex + 1;
                // Picks the smaller of the two children, so the one that moves up is never larger
                // than its sibling.
                if (rightChildIndex <= lastIndex
                    && Comparer(Data[rightChildIndex], Data[childIndex]) == CompareResult.Negative)
                {
                    childIndex = rightChildIndex;
                }

                // Stops once the parent is not Positive against the smaller child, which means the
                // heap order holds again.
                if (Comparer(Data[parentIndex], Data[childIndex]) != CompareResult.Positive)
                {
                    break;
                }

                var tmp = Data[parentIndex];
                Data[parentIndex] = Data[childIndex];
                Data[childIndex] = tmp;

                parentIndex = childIndex;
            }

            return frontItem;
        }

        public T Peek()
        {
            if (Data.Count == 0)
            {
                // An empty queue returns default(T) here rather than throwing, unlike Dequeue.
                return default(T);
            }
            return Data[0];
        }

        public int Count
        {
            get
            {
                return Data.Count;
            }
        }

        /// <summary>
        /// Used for testing.
        /// </summary>
        /// <returns>Whether the heap is valid or not.</returns>
        public bool IsConsistent()
        {
            if (Data.Count == 0)
            {
                return true;
            }

            var lastIndex = Data.Count - 1;
            // Checks every parent against both children and fails on the first Positive
            // comparison.
            for (var i = 0; i < Data.Count; i++)
            {
                var leftChildIndex = 2 * i + 1;
                var rightChildIndex = 2 * i + 2;

                if (leftChildIndex <= lastIndex && Comparer(Data[i], Data[leftChildIndex]) == CompareResult.Positive)
                {
                    return false;
                }
                if (rightChildIndex <= lastIndex && Comparer(Data[i], Data[rightChildIndex]) == CompareResult.Positive)
                {
                    return false;
                }
            }

            return true;
        }
    }
}
