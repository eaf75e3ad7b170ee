/*
 * Holds outgoing DATA chunks and applies each incoming SACK to them: it marks chunks acknowledged,
 * sums the bytes newly acknowledged, counts miss indications toward fast retransmit, and removes
 * and returns messages whose fragments have all been acknowledged. The previous SACK is kept in
 * _OldSackChunk. The first SACK is handled by walking the queued chunks against its gap blocks,
 * while later ones only process what moved past the stored state. Each ProcessSackChunk call
 * resets and recomputes LastAckedBytes and FastRecoveryExitTsn, so callers read them right after
 * that call. Every public mutator locks the object handed to the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class SendDataQueue : DataQueue
    {
        private static ILog _log = Log.GetLogger(typeof (SendDataQueue));
        /// <summary>
        /// Last SACK applied, or null until the first one is processed; the properties below treat
        /// null as nothing acknowledged.
        /// </summary>
        private SackChunk _OldSackChunk;
        /// <summary>
        /// Highest TSN seen by Add, combined through DataChunk.MaxTsns; -1 before any chunk is
        /// added.
        /// </summary>
        private long _GreatestTsnAdded;

        /// <summary>
        /// True when some queued chunk past the highest TSN the last SACK reported has not yet been
        /// stamped by MarkChunkTransmitted; before any SACK, any queued chunk counts.
        /// </summary>
        public bool NonsentDataAvailable
        {
            get
            {
                bool available = false;
                lock (this._Lock)
                {
                    if (this._OldSackChunk == null)
                    {
                        available = this._TsnDataLinkedList.Count != 0;
                    }
                    else
                    {
                        // Starts after the end of the last gap block if there is one, otherwise
                        // after the cumulative ack. For example, a cum ack of 10 with blocks
                        // ending at 14 and 18 starts the scan after 18.
                        long tsn = this._OldSackChunk.CumulativeTsnAck;
                        if (this._OldSackChunk.GapAckBlocks.Length != 0)
                            tsn = this._OldSackChunk.GapAckBlocks[this._OldSackChunk.GapAckBlocks.Length - 1].AbsoluteGapAckBlockEnd;
                        DataChunk nextChunk = this.GetNextChunk(tsn);
                        while (nextChunk != null && !available)
                        {
                            // A transmission time of zero or less is read as never sent.
                            if (nextChunk.TransmissionTime <= 0L)
                            {
                                available = true;
                            }
                            else
                            {
                                nextChunk = this.GetNextChunk(nextChunk.Tsn);
                            }
                        }
                    }
                }
                return available;
            }
        }

        public long AllAckedUpTo
        {
            get
            {
                if (this._OldSackChunk != null)
                    return this._OldSackChunk.CumulativeTsnAck;
                else
                    return -1L;
            }
        }

        /// <summary>
        /// Highest TSN the last SACK covered: the end of its last gap block, else its cumulative
        /// ack, or -1 before any SACK.
        /// </summary>
        public long NotAckedPast
        {
            get
            {
                if (this._OldSackChunk != null)
                {
                    int ngaps = this._OldSackChunk.NumberOfGapAckBlocks;
                    if (ngaps == 0)
                        return this._OldSackChunk.CumulativeTsnAck;
                    return this._OldSackChunk.GapAckBlocks[ngaps - 1].AbsoluteGapAckBlockEnd;
                }
                return -1L;
            }
        }

        public long LastAckedBytes { get; private set; }

        public long FastRecoveryExitTsn { get; private set; }

        /// <summary>
        /// The lock object comes from the caller, so this queue and any other state the owner
        /// guards with the same object share one monitor.
        /// </summary>
        public SendDataQueue(object lockObject)
            : base()
        {
            this._Lock = lockObject;
            this._GreatestTsnAdded = -1L;
        }

        /// <summary>
        /// Asks for the chunk after AllAckedUpTo, so before any SACK it passes -1 to GetNextChunk.
        /// </summary>
        public DataChunk GetFirstUnAcked()
        {
            return this.GetNextChunk(this.AllAckedUpTo);
        }

        public override void RemoveAll()
        {
            lock (this._Lock)
            {
                base.RemoveAll();
            }
        }

        public override void Purge(long tsn)
        {
            lock (this._Lock)
            {
                if (SendDataQueue._log.IsVerboseEnabled)
                    SendDataQueue._log.Verbose(string.Format("SCTP SendDataQueue: purging data chunks with TSN prior to and including {0}", tsn.ToString()));
                base.Purge(tsn);
            }
        }

        public override void Add(DataChunk dataChunk)
        {
            lock (this._Lock)
            {
                if (SendDataQueue._log.IsVerboseEnabled)
                    SendDataQueue._log.Verbose(string.Format("SCTP SendDataQueue: adding data chunk with TSN {0}.", dataChunk.Tsn.ToString()));
                this._GreatestTsnAdded = DataChunk.MaxTsns(this._GreatestTsnAdded, dataChunk.Tsn);
                base.Add(dataChunk);
            }
        }

        public override bool Remove(long tsn)
        {
            bool removed = false;
            lock (this._Lock)
            {
                if (SendDataQueue._log.IsVerboseEnabled)
                    SendDataQueue._log.Verbose(string.Format("SCTP SendDataQueue: removing data chunk with TSN {0}.", tsn.ToString()));
                // ProcessFullyAckedMessages reaches this while ProcessSackChunk already holds the
                // lock; C# locks are reentrant, so the nested lock does not block.
                removed = base.Remove(tsn);
            }
            return removed;
        }

        /// <summary>
        /// Stamps the send time under the queue lock; NonsentDataAvailable reads this stamp to
        /// decide whether a chunk is still unsent.
        /// </summary>
        public void MarkChunkTransmitted(DataChunk chunk)
        {
            lock (this._Lock)
            {
                chunk.TransmissionTime = Scheduler.GetCurrentTime();
            }
        }

        /// <summary>
        /// Applies one SACK and returns the final fragments of messages that are now fully
        /// acknowledged, after removing those messages from the queue. Afterwards, LastAckedBytes
        /// holds the bytes newly acknowledged and FastRecoveryExitTsn holds the highest TSN flagged
        /// for fast retransmit, or -1.
        /// </summary>
        public DataChunk[] ProcessSackChunk(SackChunk sack)
        {
            // These values are reset for each SACK, so they describe only this SACK, including on
            // the early returns below.
            this.LastAckedBytes = 0L;
            this.FastRecoveryExitTsn = -1L;
            long sackCumulativeTsnAck = sack.CumulativeTsnAck;
            GapAckBlock[] sackGapAckBlocks = sack.GapAckBlocks;
            int sackNumberOfGapAckBlocks = sack.NumberOfGapAckBlocks;
            List<DataChunk> chunkList = new List<DataChunk>();
            if (SendDataQueue._log.IsVerboseEnabled)
            {
                if (this._OldSackChunk != null)
                    SendDataQueue._log.Verbose(string.Format("SCTP SendDataQueue: current SACK state {0}", this._OldSackChunk.ToString()));
                else
                    SendDataQueue._log.Verbose("SCTP SendDataQueue: current SACK state: nothing has been acknowledged yet.");
                SendDataQueue._log.Verbose(string.Format("SCTP SendDataQueue: received {0}.", sack.ToString()));
            }
            lock (this._Lock)
            {
                // An empty queue returns before the stored SACK is replaced, so the next SACK is
                // again compared with the older state.
                if (this.EarliestTSN == -1L)
                    return new DataChunk[0];
                // First SACK: there is no earlier state, so the queued chunks themselves are
                // walked against the gap blocks.
                if (this._OldSackChunk == null)
                {
                    // Everything from the earliest queued TSN up to the cumulative ack is
                    // acknowledged, and both ordered and unordered messages in that range are
                    // released. Bytes are counted before ProcessFullyAckedMessages marks the
                    // chunks acked, because CountUnackedBytes skips acked chunks.
                    if (DataChunk.CompareTsns(this.EarliestTSN, sackCumulativeTsnAck) != 1)
                    {
                        this.LastAckedBytes += this.CountUnackedBytes(this.EarliestTSN, sackCumulativeTsnAck);
                        chunkList.AddRange(this.ProcessFullyAckedMessages(this.EarliestTSN, sackCumulativeTsnAck, false));
                    }
                    // Walks the chunks after the cumulative ack and the blocks together. A chunk
                    // before the current block start gets a miss indication, and a chunk inside
                    // the block is acked. A chunk past the block end releases the block's
                    // completed unordered messages and moves to the next block. For example, with
                    // cum ack 10, block 13..14 and chunks 11..15: 11 and 12 are missed, 13 and 14
                    // are acked, and 15 closes the block.
                    DataChunk nextChunk = this.GetNextChunk(sackCumulativeTsnAck);
                    int index = 0;
                    while (nextChunk != null && index < sackNumberOfGapAckBlocks)
                    {
                        if (DataChunk.CompareTsns(sackGapAckBlocks[index].AbsoluteGapAckBlockStart, nextChunk.Tsn) == 1)
                        {
                            this.MarkChunkMissed(nextChunk);
                            nextChunk = this.GetNextChunk(nextChunk.Tsn);
                        }
                        else if (DataChunk.CompareTsns(sackGapAckBlocks[index].AbsoluteGapAckBlockStart, nextChunk.Tsn) != 1 && DataChunk.CompareTsns(sackGapAckBlocks[index].AbsoluteGapAckBlockEnd, nextChunk.Tsn) != 2)
                        {
                            this.LastAckedBytes += this.CountUnackedBytes(nextChunk.Tsn, nextChunk.Tsn);
                            nextChunk.Acked = true;
                            nextChunk = this.GetNextChunk(nextChunk.Tsn);
                        }
                        else
                        {
                            chunkList.AddRange(this.ProcessFullyAckedMessages(sackGapAckBlocks[index].AbsoluteGapAckBlockStart, sackGapAckBlocks[index].AbsoluteGapAckBlockEnd, true));
                            ++index;
                        }
                    }
                }
                else
                {
                    // sackTsn tracks the highest TSN this SACK newly acknowledges, or -1 if there
                    // is none.
                    long sackTsn = -1;
                    long cumTsnAck = this._OldSackChunk.CumulativeTsnAck;
                    // If the cumulative ack advanced, acknowledge from the old ack plus one to the
                    // new ack; for example, old 10 and new 15 marks 11..15. A SACK whose ack is
                    // behind the stored one is stale and returns with no state change. An equal
                    // ack only reprocesses the gap blocks.
                    if (DataChunk.CompareTsns(cumTsnAck, sackCumulativeTsnAck) == 2)
                    {
                        long startTsn = DataChunk.IncrementTSN(cumTsnAck);
                        this.LastAckedBytes += this.CountUnackedBytes(startTsn, sackCumulativeTsnAck);
                        sackTsn = this.MarkAs(startTsn, sackCumulativeTsnAck);
                        chunkList.AddRange(this.ProcessFullyAckedMessages(startTsn, sackCumulativeTsnAck, false));
                    }
                    else if (DataChunk.CompareTsns(cumTsnAck, sackCumulativeTsnAck) == 1)
                        return chunkList.ToArray();
                    // Each gap block is counted, acked and scanned for completed unordered
                    // messages; MarkAs returns the highest TSN it newly acked, and sackTsn is
                    // raised to it.
                    for (int index = 0; index < sackNumberOfGapAckBlocks; ++index)
                    {
                        long absoluteGapAckBlockStart = sackGapAckBlocks[index].AbsoluteGapAckBlockStart;
                        long gapAckBlockEnd = sackGapAckBlocks[index].AbsoluteGapAckBlockEnd;
                        // Counting must precede MarkAs because CountUnackedBytes ignores chunks
                        // already acked; in the other order the SACK would report zero bytes.
                        this.LastAckedBytes += this.CountUnackedBytes(absoluteGapAckBlockStart, gapAckBlockEnd);
                        long markedTsn = this.MarkAs(absoluteGapAckBlockStart, gapAckBlockEnd);
                        if (DataChunk.CompareTsns(sackTsn, markedTsn) == 2)
                            sackTsn = markedTsn;
                        chunkList.AddRange(this.ProcessFullyAckedMessages(absoluteGapAckBlockStart, gapAckBlockEnd, true));
                    }
                    // Holes run from the cumulative ack plus one to each block start minus one. A
                    // hole is marked missed only while sackTsn lies past its start; once that
                    // fails, missedStartTsn stops advancing, so no later hole is marked. For
                    // example, cum ack 10, blocks 13..14 and 17..18, and sackTsn 18 mark 11..12
                    // and then 15..16.
                    long missedStartTsn = DataChunk.IncrementTSN(sack.CumulativeTsnAck);
                    for (int index = 0; index < sack.GapAckBlocks.Length; ++index)
                    {
                        if (DataChunk.CompareTsns(sackTsn, missedStartTsn) == 1)
                        {
                            long endTsn = DataChunk.DecrementTSN(sack.GapAckBlocks[index].AbsoluteGapAckBlockStart);
                            this.MarkChunksMissed(missedStartTsn, endTsn);
                            missedStartTsn = DataChunk.IncrementTSN(sack.GapAckBlocks[index].AbsoluteGapAckBlockEnd);
                        }
                    }
                }
                // Stored only after a SACK has been applied; the early returns keep the previous
                // state.
                this._OldSackChunk = sack;
            }
            return chunkList.ToArray();
        }

        /// <summary>
        /// Sums the GetBytes lengths of queued, not-yet-acked chunks in startTsn..endTsn, and
        /// returns 0 on an empty queue. Stepping TSN by TSN only locates the first queued chunk in
        /// range; after that, the linked list is followed until a node's TSN is past endTsn. For
        /// example, range 10..12 with chunk 11 unacked at 100 bytes and chunk 12 acked gives 100.
        /// </summary>
        private long CountUnackedBytes(long startTsn, long endTsn)
        {
            if (this._TsnDataDictionary.Count == 0)
                return 0;
            int unackedBytes = 0;
            LinkedListNode<DataChunk> linkedListNode = null;
            long tsn;
            for (tsn = startTsn; linkedListNode == null && DataChunk.CompareTsns(tsn, endTsn) != 1; tsn = DataChunk.IncrementTSN(tsn))
                linkedListNode = this.GetChunkNode(tsn);
            if (linkedListNode != null)
            {
                tsn = linkedListNode.Value.Tsn;
                while (linkedListNode != null && DataChunk.CompareTsns(tsn, endTsn) != 1)
                {
                    DataChunk dataChunk = linkedListNode.Value;
                    if (dataChunk != null && !dataChunk.Acked)
                        unackedBytes += dataChunk.GetBytes().Length;
                    linkedListNode = linkedListNode.Next;
                    if (linkedListNode != null)
                        tsn = linkedListNode.Value.Tsn;
                }
            }
            return unackedBytes;
        }

        /// <summary>
        /// Gives a miss indication to each queued chunk from startTsn to endTsn, finding the first
        /// one the same way CountUnackedBytes does; nothing happens if no chunk in range is queued.
        /// </summary>
        private void MarkChunksMissed(long startTsn, long endTsn)
        {
            LinkedListNode<DataChunk> linkedListNode = null;
            long tsn;
            for (tsn = startTsn; linkedListNode == null && DataChunk.CompareTsns(tsn, endTsn) != 1; tsn = DataChunk.IncrementTSN(tsn))
                linkedListNode = this.GetChunkNode(tsn);
            if (linkedListNode == null)
                return;
            tsn = linkedListNode.Value.Tsn;
            while (linkedListNode != null && DataChunk.CompareTsns(tsn, endTsn) != 1)
            {
                this.MarkChunkMissed(linkedListNode.Value);
                linkedListNode = linkedListNode.Next;
                if (linkedListNode != null)
                    tsn = linkedListNode.Value.Tsn;
            }
        }

        /// <summary>
        /// Counts a miss indication unless the chunk is already flagged for fast retransmit. The
        /// third indication sets the flag, resets the count to 0 and raises FastRecoveryExitTsn to
        /// this TSN if it is higher, so the field ends as the highest TSN flagged during this SACK.
        /// </summary>
        private void MarkChunkMissed(DataChunk chunk)
        {
            if (!chunk.FastRetransmit)
                ++chunk.MissIndications;
            if (chunk.MissIndications < 3L)
                return;
            chunk.FastRetransmit = true;
            if (this.FastRecoveryExitTsn == -1L || DataChunk.CompareTsns(this.FastRecoveryExitTsn, chunk.Tsn) == 2)
                this.FastRecoveryExitTsn = chunk.Tsn;
            chunk.MissIndications = 0L;
        }

        /// <summary>
        /// Marks each queued, not-yet-acked chunk in startTsn..endTsn as acked and returns the
        /// highest TSN it changed. It returns -1 when nothing changed or when startTsn is after
        /// endTsn. For example, range 5..7 with 5 and 7 unacked and 6 already acked returns 7.
        /// </summary>
        private long MarkAs(long startTsn, long endTsn)
        {
            long tsn = -1;
            if (DataChunk.CompareTsns(startTsn, endTsn) != 1)
            {
                for (long index = startTsn; DataChunk.CompareTsns(index, endTsn) != 1; index = DataChunk.IncrementTSN(index))
                {
                    DataChunk chunk = this.GetChunk(index);
                    if (chunk != null && !chunk.Acked)
                    {
                        tsn = index;
                        chunk.Acked = true;
                    }
                }
            }
            return tsn;
        }

        /// <summary>
        /// Marks every queued chunk in startValue..endValue acked and returns the last fragment of
        /// each message whose Beginning-to-Ending run is acknowledged, removing that run from the
        /// queue. With onlyUnordered set, ordered chunks are only marked acked, so gap blocks
        /// release only unordered messages.
        /// </summary>
        internal DataChunk[] ProcessFullyAckedMessages(long startValue, long endValue, bool onlyUnordered)
        {
            List<DataChunk> list = new List<DataChunk>();
            long tsn = startValue;
            DataChunk chunk = this.GetChunk(startValue);
            // When startValue itself is not queued, step forward to the first queued TSN not past
            // endValue; if there is none, an empty array is returned.
            if (chunk == null)
            {
                tsn = DataChunk.IncrementTSN(tsn);
                while (chunk == null && DataChunk.CompareTsns(tsn, endValue) != 1 && this.Tsns.Length != 0)
                {
                    chunk = this.GetChunk(tsn);
                    tsn = DataChunk.IncrementTSN(tsn);
                }
                if (chunk != null)
                    tsn = chunk.Tsn;
            }
            if (chunk == null)
                return new DataChunk[0];
            while (chunk != null && DataChunk.CompareTsns(chunk.Tsn, endValue) != 1)
            {
                bool beginningFound = false;
                bool searchStopped = false;
                DataChunk beginningChunk = null;
                chunk.Acked = true;
                if (chunk.Unordered || !onlyUnordered)
                {
                    searchStopped = false;
                    // The message start is either the chunk itself or found by walking back
                    // through consecutive acked predecessors to a Beginning fragment; an unacked
                    // or missing predecessor stops the search.
                    beginningFound = chunk.Beginning;
                    if (beginningFound)
                    {
                        beginningChunk = chunk;
                    }
                    else
                    {
                        while (!beginningFound && !searchStopped)
                        {
                            DataChunk previousChunk = this.GetPreviousChunk(tsn);
                            if (previousChunk != null && previousChunk.Acked)
                            {
                                if (previousChunk.Beginning)
                                {
                                    beginningFound = true;
                                    beginningChunk = previousChunk;
                                }
                                tsn = previousChunk.Tsn;
                            }
                            else
                                searchStopped = true;
                        }
                    }
                    // With no start behind, move forward within endValue, acking chunks, to the
                    // next Beginning fragment; running out of range or queue leaves chunk null or
                    // past endValue, which ends the outer loop.
                    if (!beginningFound)
                    {
                        bool searchingForward = true;
                        while (searchingForward)
                        {
                            chunk = this.GetNextChunk(chunk.Tsn);
                            if (chunk == null)
                            {
                                searchingForward = false;
                            }
                            else
                            {
                                tsn = chunk.Tsn;
                                if (DataChunk.CompareTsns(tsn, endValue) != 1)
                                {
                                    chunk.Acked = true;
                                    if (chunk.Beginning)
                                    {
                                        beginningFound = true;
                                        searchingForward = false;
                                        beginningChunk = chunk;
                                    }
                                }
                                else
                                    searchingForward = false;
                            }
                        }
                    }
                    // From the start, walk forward acking fragments until an Ending fragment
                    // within endValue; a chunk that is both Beginning and Ending is released at
                    // once. For example, 20 Beginning, 21, and 22 Ending in range 20..22 return
                    // chunk 22 and remove 20..22.
                    if (beginningFound)
                    {
                        searchStopped = false;
                        bool endingFound = false;
                        DataChunk endingChunk = null;
                        chunk = beginningChunk;
                        if (beginningChunk.Ending)
                        {
                            endingFound = true;
                            endingChunk = beginningChunk;
                            tsn = endingChunk.Tsn;
                            if (endingChunk.Unordered || !onlyUnordered)
                            {
                                list.Add(endingChunk);
                                this.Remove(tsn);
                            }
                            chunk = this.GetNextChunk(chunk.Tsn);
                            if (chunk != null)
                                tsn = chunk.Tsn;
                        }
                        while (!endingFound && !searchStopped)
                        {
                            DataChunk nextChunk = this.GetNextChunk(chunk.Tsn);
                            if (nextChunk != null)
                                tsn = nextChunk.Tsn;
                            // Leaving the range or the queue before an Ending fragment leaves the
                            // message queued and stops the outer loop by setting chunk to null.
                            if (nextChunk == null || DataChunk.CompareTsns(tsn, endValue) == 1)
                            {
                                searchStopped = true;
                                chunk = null;
                            }
                            else
                            {
                                nextChunk.Acked = true;
                                if (nextChunk.Ending)
                                {
                                    endingFound = true;
                                    endingChunk = nextChunk;
                                    if (endingChunk.Unordered || !onlyUnordered)
                                    {
                                        list.Add(endingChunk);
                                        this.RemoveFromQueue(beginningChunk.Tsn, endingChunk.Tsn);
                                    }
                                    chunk = this.GetNextChunk(endingChunk.Tsn);
                                    if (chunk != null)
                                        tsn = chunk.Tsn;
                                }
                                else
                                {
                                    chunk = nextChunk;
                                    if (chunk != null)
                                        tsn = chunk.Tsn;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // An ordered chunk in a gap block was already marked acked above, so this just
                    // steps to the next chunk.
                    chunk = this.GetNextChunk(chunk.Tsn);
                    if (chunk != null)
                        tsn = chunk.Tsn;
                }
            }
            return list.ToArray();
        }

        /// <summary>
        /// Removes each TSN from start to end inclusive through Remove, stepping with IncrementTSN.
        /// </summary>
        private void RemoveFromQueue(long start, long end)
        {
            for (long lo = start; DataChunk.CompareTsns(lo, end) != 1; lo = DataChunk.IncrementTSN(lo))
                this.Remove(lo);
        }
    }
}
