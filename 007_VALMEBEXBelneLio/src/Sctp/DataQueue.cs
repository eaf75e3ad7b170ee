/*
 * Keeps DataChunks in TSN order, using a linked list for ordered walks and a dictionary from each
 * TSN's decimal string to its list node for direct lookup. Every public member takes _Lock, and
 * the add, remove and purge paths update both structures together so that Count, which reads the
 * dictionary, matches the list. Neighbor queries, purging and insertion all rely on
 * DataChunk.CompareTsns, so ordering holds across the 32-bit wrap. Subclasses may override adding,
 * removing, purging and clearing.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Sctp
{
    internal abstract class DataQueue
    {
        /// <summary>
        /// Returned by EarliestTSN when the queue is empty.
        /// </summary>
        public const long Unset = -1;

        /// <summary>
        /// Assigned nowhere in this class; a derived class has to set it before any member runs,
        /// because locking a null reference throws. Nested locking, as when Remove calls GetChunk,
        /// works because Monitor locks are reentrant.
        /// </summary>
        protected object _Lock;
        protected Dictionary<string, LinkedListNode<DataChunk>> _TsnDataDictionary = new Dictionary<string, LinkedListNode<DataChunk>>();
        protected LinkedList<DataChunk> _TsnDataLinkedList = new LinkedList<DataChunk>();

        /// <summary>
        /// For a TSN in the queue, returns the chunk in the node after it; for an absent TSN, walks
        /// from the front and returns the first chunk later than it. Returns null when nothing
        /// follows. With 4, 7 and 9 queued, 7 gives 9, 5 gives 7 and 9 gives null.
        /// </summary>
        public DataChunk GetNextChunk(long tsn)
        {
            lock (_Lock)
            {
                if (this.GetChunk(tsn) != null)
                {
                    var node = _TsnDataDictionary[tsn.ToString()].Next;

                    if (node == null)
                        return null;
                    else
                        return node.Value;
                }
                else
                {
                    LinkedListNode<DataChunk> node = _TsnDataLinkedList.First;

                    while (node != null)
                    {
                        if (DataChunk.CompareTsns(node.Value.Tsn, tsn) == 1)
                        {
                            return node.Value;
                        }
                        else if (DataChunk.CompareTsns(node.Value.Tsn, tsn) == 0)
                        {
                            if (node.Next == null)
                                return null;
                            else
                                return node.Next.Value;
                        }

                        node = node.Next;
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Mirror of GetNextChunk, walking from the back: with 4, 7 and 9 queued, 7 gives 4, 8
        /// gives 7 and 4 gives null.
        /// </summary>
        public DataChunk GetPreviousChunk(long tsn)
        {
            lock (_Lock)
            {
                if (this.GetChunk(tsn) != null)
                {
                    var node = _TsnDataDictionary[tsn.ToString()].Previous;

                    if (node == null)
                        return null;
                    else
                        return node.Value;
                }
                else
                {
                    var node = _TsnDataLinkedList.Last;

                    while (node != null && node.Value != null)
                    {
                        if (DataChunk.CompareTsns(node.Value.Tsn, tsn) == 2)
                        {
                            return node.Value;
                        }
                        else if (DataChunk.CompareTsns(node.Value.Tsn, tsn) == 0)
                        {
                            if (node.Previous == null || node.Previous.Value == null)
                                return null;
                            else
                                return node.Previous.Value;
                        }

                        node = node.Previous;
                    }

                    return null;
                }
            }
        }

        /// <summary>
        /// Drops chunks from the front while their TSN is at or before tsn and stops at the first
        /// later one: with 5, 6, 7 and 9 queued, Purge(7) leaves only 9. Because the list is
        /// sorted, the chunks after that point need no check.
        /// </summary>
        public virtual void Purge(long tsn)
        {
            lock (_Lock)
            {
                var node = _TsnDataLinkedList.First;

                while (node != null && DataChunk.CompareTsns(tsn, node.Value.Tsn) != 2)
                {
                    var tempNode = node.Next;
                    _TsnDataDictionary.Remove(node.Value.Tsn.ToString());
                    // Removal by value takes the first node whose chunk equals this one, which
                    // DataChunk.Equals decides by TSN.
                    _TsnDataLinkedList.Remove(node.Value);
                    node = tempNode;
                }
            }
        }

        public virtual void RemoveAll()
        {
            lock (_Lock)
            {
                _TsnDataDictionary.Clear();
                _TsnDataLinkedList.Clear();
            }
        }

        /// <summary>
        /// The earliest tsn within the queue
        /// </summary>
        public long EarliestTSN
        {
            get
            {
                lock (_Lock)
                {
                    return _TsnDataLinkedList.First == null ? Unset : _TsnDataLinkedList.First.Value.Tsn;
                }
            }
        }

        /// <summary>
        /// The tsns currently within the queue
        /// </summary>
        public long[] Tsns
        {
            get
            {
                lock (_Lock)
                {
                    // Sized from the dictionary but filled in list order, so the two must hold the
                    // same chunks.
                    var tsns = new long[_TsnDataDictionary.Count];
                    var counter = 0;
                    var node = _TsnDataLinkedList.First;

                    while (node != null)
                    {
                        tsns[counter] = node.Value.Tsn;
                        node = node.Next;
                        counter++;
                    }

                    return tsns;
                }
            }
        }

        /// <summary>
        /// Walks back from the tail to the nearest chunk with an earlier TSN and inserts after it,
        /// or at the front when there is none. With 3, 5 and 8 queued, adding 6 passes over 8 and
        /// lands after 5. A TSN later than every queued one is placed after a single comparison. A
        /// TSN already present makes Dictionary.Add throw ArgumentException.
        /// </summary>
        public virtual void Add(DataChunk dataChunk)
        {
            lock (_Lock)
            {
                // add the node in the proper order
                var wasNotAdded = false;
                var nodeN = _TsnDataLinkedList.Last;
                LinkedListNode<DataChunk> newDataNode = null;

                if (nodeN == null)
                {
                    newDataNode = _TsnDataLinkedList.AddFirst(dataChunk);
                }
                else
                {
                    while (!wasNotAdded)
                    {
                        // CompareTsns returns 2 when the existing chunk is the earlier one; an
                        // equal TSN returns 0 and keeps the walk going.
                        if (DataChunk.CompareTsns(nodeN.Value.Tsn, dataChunk.Tsn) > 1)
                        {
                            newDataNode = _TsnDataLinkedList.AddAfterNode(nodeN, dataChunk);
                            wasNotAdded = true;
                        }
                        else
                        {
                            if (nodeN.Previous != null)
                            {
                                nodeN = nodeN.Previous;
                            }
                            else
                            {
                                // we've reached the end of the linked list and all newly added items have the lowest tsn so far
                                newDataNode = _TsnDataLinkedList.AddFirst(dataChunk);
                                wasNotAdded = true;
                            }
                        }
                    }
                }

                var tsnString = dataChunk.Tsn.ToString();
                _TsnDataDictionary.Add(tsnString, newDataNode);
            }
        }

        /// <summary>
        /// Returns false and changes nothing for a TSN not in the queue; otherwise unlinks the node
        /// and deletes its key.
        /// </summary>
        public virtual bool Remove(long tsn)
        {
            lock (_Lock)
            {
                if (this.GetChunk(tsn) != null)
                {
                    LinkedListNode<DataChunk> node = null;

                    if (_TsnDataDictionary.TryGetValue(tsn.ToString(), out node))
                    {
                        _TsnDataLinkedList.RemoveNode(node);
                    }

                    _TsnDataDictionary.Remove(tsn.ToString());

                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public int Count
        {
            get
            {
                lock (_Lock)
                {
                    return _TsnDataDictionary.Count;
                }
            }
        }

        /// <summary>
        /// Looks up by the TSN's decimal string, the same key form Add writes.
        /// </summary>
        public DataChunk GetChunk(long tsn)
        {
            lock (_Lock)
            {
                LinkedListNode<DataChunk> node = null;
                if (_TsnDataDictionary.TryGetValue(tsn.ToString(), out node))
                {
                    return node.Value;
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Returns the list node itself rather than its chunk, or null when the TSN is absent.
        /// </summary>
        protected internal LinkedListNode<DataChunk> GetChunkNode(long tsn)
        {
            LinkedListNode<DataChunk> node = null;

            lock (_Lock)
                if (!_TsnDataDictionary.TryGetValue(tsn.ToString(), out node))
                    node = null;

            return node;
        }
    }
}
