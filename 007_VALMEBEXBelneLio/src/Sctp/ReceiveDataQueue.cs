using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq; 

namespace VALMEBEX.BelneLio.Sctp
{
    /// <summary>
    /// Receive side of the DATA stream. It keeps a cumulative ACK point plus Gap ACK Blocks as
    /// absolute TSN ranges, and the Add walk relies on those ranges being ordered ascending and not
    /// overlapping. All TSN ordering goes through DataChunk.CompareTsns, where 0 means equal, 1
    /// means the first argument is later and 2 means it is earlier.
    /// </summary>
    internal class ReceiveDataQueue : DataQueue
    {
        private static ILog _log = Log.GetLogger(typeof(ReceiveDataQueue));

        private List<GapAckBlock> _GapAckBlocks;

        /// <summary>
        /// The lock covers only the read of the reference. The list returned is the live one: Cases
        /// 2 and 8 of Add change it in place, while other updates swap in a new list. A caller
        /// holding it may therefore see some later changes and miss others.
        /// </summary>
        public List<GapAckBlock> GapAckBlocks
        {
            get
            {
                lock (_Lock)
                {
                    return _GapAckBlocks;
                }
            }
        }

        /// <summary>
        /// Null until InitialTSN has been set, because the point stays -1 until then.
        /// </summary>
        public SackChunk SackChunk
        {
            get
            {
                SackChunk sack = null;
                lock (_Lock)
                {
                    if (CumulativeACK != -1)
                    {
                        // ToArray copies the list but not the block objects. Remove and Case 8 of
                        // Add change block bounds in place, so blocks inside an earlier SACK can
                        // still shift.
                        GapAckBlock[] gaps = _GapAckBlocks.ToArray();
                        sack = new SackChunk(CumulativeACK, uint.MaxValue, gaps, null);
                    }
                }

                return sack;
            }
        }

        public long CumulativeACK
        {
            get
            {
                lock (_Lock)
                {
                    return _CumulativeACKPoint;
                }
            }
        }

        private long _CumulativeACKPoint = -1;
        private long _InitialTSN = -1;

        public ReceiveDataQueue(object lockObject)
        {
            _Lock = lockObject;
            _GapAckBlocks = new List<GapAckBlock>();
        }

        //1. Data Chunks are introduced to the Receive Queue using the Add method.
        //2. During Add, it may be determined from incoming TSNs 
        //   that the cumulative ACK point can be moved (in the case of in-order arrival).
        //   The queue will also be searched for continuous blocks of data and
        //   if one is found then the cumulative ACK point will be moved to the end of that block.
        //3. If it is determined that the cumulative ACK point cannot be moved
        //   after adding a new Data Chunk, a new Gap ACK Block data structure
        //   will have to be created, or an existing one will have to be expanded.
        //   Gap ACK Blocks represent non-continuous areas that the receiver has received,
        //   but is not cumulatively ACKing. If the creation of the latter is true,
        //   the overall list of block will be reexamined and combined/connected
        //   if necessary.
        //4. Data Chunks can be removed from the queue using either Remove (for a 
        //   single TSN) or Purge (for all TSNs up to and incuding a TSN specified in
        //   the parameters). Data Chunks should be removed by the Remove and Purge
        //   methods after they have been received and processed (i.e. passed up to
        //   the user level).
        //5. The queue can also process a FORWARD TSN chunk, which is essentially a command
        //   that tells the Receiver-side SCTP stack to move its cumulative ACK point
        //   to the TSN specified in the Chunk. Since the Forward TSN can be received
        //   at any time during execution (i.e. not necessarily along with an incoming
        //   Data Chunk), the stack must be able to remove Data Chunks based on
        //   the Forward TSN command, which is accomplished by calling this subprocedure.

        // The InitialTSN property allows the queue to handle incoming data even if the SACK is delayed (which can
        // cause the very first Data Chunk to arrive before the SACK/Cookie Ack).
        internal long InitialTSN
        {
            get
            {
                return _InitialTSN;
            }
            set
            {
                _InitialTSN = value;
                // The point starts one below the initial TSN, so the first chunk carrying that TSN
                // advances it by exactly one. For example, InitialTSN 1000 gives a point of 999,
                // and TSN 1000 then moves it to 1000. Gap blocks and stored chunks are left
                // untouched by this setter.
                _CumulativeACKPoint = DataChunk.DecrementTSN(value);
            }
        }

        /// <summary>
        /// Moves the point only when tsn is exactly the next TSN after it. Anything else, including
        /// duplicates and older TSNs, returns false and leaves the point alone. It throws while
        /// InitialTSN is unset, so Add fails until then.
        /// </summary>
        private bool TryUpdateCumulativeACKPoint(long tsn)
        {
            if (_CumulativeACKPoint == -1)
            {
                // not initialized yet
                throw new Exception("Initial TSN was not set for SCTP Receive DATA Queue.");
            }

            if (DataChunk.CompareTsns(DataChunk.IncrementTSN(_CumulativeACKPoint), tsn) == 0)
            {
                _CumulativeACKPoint = tsn;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Only the base storage is touched here; the cumulative ACK point and the gap blocks are
        /// kept.
        /// </summary>
        public override void RemoveAll()
        {
            lock (_Lock)
            {
                base.RemoveAll();
            }
        }

        public override void Purge(long tsn)
        {
            lock (_Lock)
            {
                // base.Purge receives tsn itself, not the point that the block walk below may
                // advance to. Chunks in blocks absorbed past tsn are not purged by this call.
                base.Purge(tsn);
                // When tsn is not later than the current point, nothing else changes, so the point
                // never moves backwards here.
                if (DataChunk.CompareTsns(tsn, _CumulativeACKPoint) == 1)
                {
                    // only update if it's larger
                    _CumulativeACKPoint = tsn;

                    //Remove previous GapACK blocks that don't represent any data.
                    bool found = false;
                    // The walk absorbs each block that starts at or before point + 1 and reaches
                    // at least the point, advancing the point to its end. It drops blocks that end
                    // below the point. It keeps the first block lying further out, plus every
                    // block after it. Example: point 10, blocks [12-14] and [20-22]. Purge(12)
                    // sets the point to 12, absorbs [12-14] to reach 14, and keeps [20-22].
                    List<GapAckBlock> _tempGapBlocks = new List<GapAckBlock>();
                    for (int i = 0; i < _GapAckBlocks.Count && !found; i++)
                    {
                        GapAckBlock block = _GapAckBlocks[i];
                        if (DataChunk.CompareTsns(block.AbsoluteGapAckBlockEnd, _CumulativeACKPoint) != 2
                            && DataChunk.CompareTsns(block.AbsoluteGapAckBlockStart, DataChunk.IncrementTSN(_CumulativeACKPoint)) != 1)
                        {
                            //All this TSN range is covered, but we can't remove it yet because 
                            //it could overlap and we need to see if there is more ACKed data after 
                            //the Cumulative ACK point
                            _CumulativeACKPoint = block.AbsoluteGapAckBlockEnd;
                        }
                        else if (DataChunk.CompareTsns(block.AbsoluteGapAckBlockEnd, _CumulativeACKPoint) == 1)
                        {
                            //The rest of the blocks are not covered at ALL, so they must be
                            //resent. This check cannot be a simple check if Start == Cumulative + 1,
                            //because Start could be going "backwards" from incoming data being retransmitted.
                            _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(i, _GapAckBlocks.Count - i));
                            found = true;
                        }
                    }

                    //recall that _GapAckBlocks holds all blocks after CumulativeACK
                    //   since _Cumulative just points to _GaqAckBlocks[0].AbsoluteStart - 1,
                    //   unless _GapAckBlocks is flat out empty
                    _GapAckBlocks = _tempGapBlocks;
                }
            }
        }

        public override void Add(DataChunk dataChunk)
        {
            lock (_Lock)
            {
                long tsn = dataChunk.Tsn;
                // This runs before any gap work. If tsn is the next TSN, the point moves first,
                // and only the first block can then touch it.
                bool cumulativePointMoved = TryUpdateCumulativeACKPoint(tsn);
                if (_log.IsVerboseEnabled)
                {
                    _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Inserting into queue: newTSN: {0}. Cumulative: {1}.", tsn.ToString(), _CumulativeACKPoint.ToString()));
                    _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Moved cumulative: {0}", cumulativePointMoved.ToString()));
                }

                //Case 1: Cumulative ACK Point moved; the first Gap ACK Block may now be connected to it.
                if (cumulativePointMoved && _GapAckBlocks.Count > 0)
                {
                    bool removeFirstBlock = false;
                    // Only the first block needs checking, since blocks are ascending. Example:
                    // point 10, blocks [12-15]. TSN 11 moves the point to 11; the first block
                    // starts at 12, so the point jumps to 15 and the block is dropped.
                    if (_GapAckBlocks[0].AbsoluteGapAckBlockStart == DataChunk.IncrementTSN(_CumulativeACKPoint))
                    {
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Merged the first block in."));
                        }
                        //We can safely pop off the first Gap block since we "connected" something
                        _CumulativeACKPoint = _GapAckBlocks[0].AbsoluteGapAckBlockEnd;
                        removeFirstBlock = true;
                    }
                    if (removeFirstBlock)
                    {
                        _GapAckBlocks.RemoveAt(0);
                    }
                }
                //Case 2: Cumulative ACK Point not moved, so we have to shrink/extend/add a Gap ACK Block
                else if (!cumulativePointMoved)
                {
                    bool done = false;
                    int i = 0;
                    long _start = -1;
                    long _end = -1;
                    long _nextStart = -1;
                    //recall that _GapAckBlocks holds all blocks after CumulativeACK
                    //   since _Cumulative just points to _GaqAckBlocks[0].AbsoluteStart - 1,
                    //   unless _GapAckBlocks is flat out empty
                    List<GapAckBlock> _tempGapBlocks = new List<GapAckBlock>();

                    // Cases where Gap ACK Block count is zero:
                    //Case 1: Gap ACK Block is empty;
                    if (_GapAckBlocks.Count == 0)
                    {
                        _tempGapBlocks.Add(new GapAckBlock(tsn, tsn));
                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Inserted a new block. Case 1"));
                        }
                        done = true;
                    }

                    // Every step on the last block ends the walk. Cases 2 to 5 cover tsn before,
                    // inside or just after that block, and Case 6 takes the rest because
                    // _nextStart is -1 there. So i never runs past the list.
                    while (!done)
                    {
                        _start = _GapAckBlocks[i].AbsoluteGapAckBlockStart;
                        _end = _GapAckBlocks[i].AbsoluteGapAckBlockEnd;
                        //there is a (null) block after the last one
                        if (i + 1 < _GapAckBlocks.Count)
                        {
                            _nextStart = _GapAckBlocks[i + 1].AbsoluteGapAckBlockStart;
                        }
                        else
                        {
                            // -1 marks that there is no next block, which Cases 6 to 8 test.
                            _nextStart = -1;
                        }

                        if (_log.IsVerboseEnabled)
                        {
                            _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: start {0} end {1} nextStart {2}", _start.ToString(), _end.ToString(), _nextStart.ToString()));
                        }

                        //Case 2: tsn + 1 < block.Start
                        if (DataChunk.CompareTsns(DataChunk.IncrementTSN(tsn), _start) == 2)
                        {
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Inserted a new block. Case 2"));
                            }
                            // This can only hit on the first block, because a later step is
                            // reached only once tsn lies past the previous block's next start. The
                            // insert edits _GapAckBlocks itself. Example: blocks [15-16], TSN 12
                            // gives [12-12],[15-16].
                            _tempGapBlocks = _GapAckBlocks;
                            _tempGapBlocks.Insert(i, new GapAckBlock(tsn, tsn));
                            done = true;
                        }
                        //Case 3: tsn + 1 == block.Start
                        //   In this case, there are two options. Option a) - preceding block exists and needs to be merged with the current one.
                        //                                         Option b) - preceding block doesn't exist, but solitary block needs to be moved back.
                        else if (DataChunk.CompareTsns(DataChunk.IncrementTSN(tsn), _start) == 0)
                        {
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Expanded the beginning of this block. Case 3"));
                            }
                            // Example: blocks [15-16], TSN 14 gives [14-16].
                            long newStart = DataChunk.DecrementTSN(_GapAckBlocks[i].AbsoluteGapAckBlockStart);
                            if (i > 0)
                            {
                                _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(0, i));
                                if (DataChunk.CompareTsns(DataChunk.IncrementTSN(_GapAckBlocks[i - 1].AbsoluteGapAckBlockEnd + 1), newStart) != 2)
                                {
                                    if (_log.IsVerboseEnabled)
                                    {
                                        _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Merged with the previous. Subcase 3"));
                                    }
                                    _tempGapBlocks.Add(new GapAckBlock(_GapAckBlocks[i - 1].AbsoluteGapAckBlockStart, _GapAckBlocks[i].AbsoluteGapAckBlockEnd));
                                }
                                else
                                {
                                    _tempGapBlocks.Add(_GapAckBlocks[i - 1]);
                                    _tempGapBlocks.Add(new GapAckBlock(newStart, _GapAckBlocks[i].AbsoluteGapAckBlockEnd));
                                }
                            }
                            else
                            {
                                _tempGapBlocks.Add(new GapAckBlock(newStart, _GapAckBlocks[i].AbsoluteGapAckBlockEnd));
                            }
                            if (_GapAckBlocks.Count > i + 1)
                            {
                                _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(i + 1, _GapAckBlocks.Count - i - 1));
                            }
                            done = true;
                        }
                        //Case 4: block.Start <= tsn <= block.End
                        else if (DataChunk.CompareTsns(tsn, _start) < 2
                            && DataChunk.CompareTsns(tsn, _end) != 1)
                        {
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Already have this chunk. Case 4"));
                            }
                            // The blocks stay unchanged, but the chunk still goes to base.Add
                            // below.
                            done = true;
                        }
                        //Case 5: block.End + 1 == tsn
                        //  Like in Case 3, there are two options. Option a) - succeeding block exists and needs to be merged with the current one.
                        //                                          Option b) - succeeding block doesn't exist, but solitary block needs to be moved forward.
                        else if (DataChunk.CompareTsns(DataChunk.IncrementTSN(_end), tsn) == 0)
                        {
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Expanded the end of this block. Case 5"));
                            }
                            long newEnd = tsn;
                            _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(0, i));
                            if (_nextStart != -1)
                            {
                                // The next block joins when it starts at or before tsn + 1.
                                // Example: blocks [12-13],[15-16], TSN 14 gives [12-16].
                                if (DataChunk.CompareTsns(_GapAckBlocks[i + 1].AbsoluteGapAckBlockStart, DataChunk.IncrementTSN(tsn)) != 1)
                                {
                                    //merge with next
                                    if (_log.IsVerboseEnabled)
                                    {
                                        _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Merged with the next. Subcase 5"));
                                    }
                                    _tempGapBlocks.Add(new GapAckBlock(_GapAckBlocks[i].AbsoluteGapAckBlockStart, _GapAckBlocks[i + 1].AbsoluteGapAckBlockEnd));
                                    if (_GapAckBlocks.Count > i + 2)
                                    {
                                        _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(i + 2, _GapAckBlocks.Count - i - 2));
                                    }
                                }
                                else
                                {
                                    _tempGapBlocks.Add(new GapAckBlock(_GapAckBlocks[i].AbsoluteGapAckBlockStart, newEnd));
                                    if (_GapAckBlocks.Count > i + 1)
                                    {
                                        _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(i + 1, _GapAckBlocks.Count - i - 1));
                                    }
                                }
                            }
                            else
                            {
                                _tempGapBlocks.Add(new GapAckBlock(_GapAckBlocks[i].AbsoluteGapAckBlockStart, newEnd));
                            }
                            done = true;
                        }
                        //Case 6: block.End + 1 < tsn
                        else if (_nextStart == -1)
                        {
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Inserted new block. Case 6."));
                            }
                            // Reached only when tsn is more than one past the last block. Example:
                            // blocks [12-13], TSN 20 gives [12-13],[20-20].
                            _tempGapBlocks.AddRange(_GapAckBlocks);
                            _tempGapBlocks.Add(new GapAckBlock(tsn, tsn));
                            done = true;
                        }
                        //Case 7: block.end + 1 < tsn < nextStart
                        else if (DataChunk.CompareTsns(_nextStart, DataChunk.IncrementTSN(tsn)) == 1)
                        {
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Inserted new block. Case 7"));
                            }
                            // Example: blocks [12-13],[20-21], TSN 16 gives
                            // [12-13],[16-16],[20-21].
                            _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(0, i + 1));
                            _tempGapBlocks.Add(new GapAckBlock(tsn, tsn));
                            if (_GapAckBlocks.Count > i + 1)
                            {
                                _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(i + 1, _GapAckBlocks.Count - i - 1));
                            }
                            done = true;
                        }
                        //Case 8: tsn + 1 == nextStart
                        else if (DataChunk.CompareTsns(_nextStart, DataChunk.IncrementTSN(tsn)) == 0)
                        {
                            if (_log.IsVerboseEnabled)
                            {
                                _log.Verbose(string.Format("SCTP ReceiveDataQueue Add: Expanded beginning of the next block. Case 8"));
                            }
                            //since this is just the next item in the list, just movw everything back.
                            _tempGapBlocks = _GapAckBlocks;
                            // No merge with block i is needed, since Case 5 failed and so tsn is
                            // more than one past its end. The block is changed in place. Example:
                            // blocks [12-13],[16-18], TSN 15 gives [12-13],[15-18].
                            _tempGapBlocks[i + 1].AbsoluteGapAckBlockStart = DataChunk.DecrementTSN(_tempGapBlocks[i + 1].AbsoluteGapAckBlockStart);
                            done = true;
                        }

                        // Reached only when tsn lies past the next block's start; the walk then
                        // moves on to that block.
                        ++i;
                    }

                    _GapAckBlocks = _tempGapBlocks;
                }

                base.Add(dataChunk);
            }
        }

        public override bool Remove(long tsn)
        {
            lock (_Lock)
            {
                // Blocks change only when base.Remove reports that the TSN was stored. The
                // cumulative point is never touched here.
                bool returnVal = base.Remove(tsn);
                if (returnVal)
                {
                    bool found = false;
                    int i = 0;
                    GapAckBlock block = null;
                    List<GapAckBlock> _tempGapBlocks = null;

                    while (!found)
                    {
                        if (i >= _GapAckBlocks.Count)
                        {
                            found = true;
                        }
                        else
                        {
                            block = _GapAckBlocks[i];
                            // Start is tested before End so that a one-TSN block is dropped,
                            // rather than left with its end before its start.
                            if (block.AbsoluteGapAckBlockStart == tsn)
                            {
                                _tempGapBlocks = new List<GapAckBlock>();
                                _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(0, i));
                                if (block.AbsoluteGapAckBlockStart != block.AbsoluteGapAckBlockEnd) //otherwise the block becomes empty
                                {
                                    block.AbsoluteGapAckBlockStart = DataChunk.IncrementTSN(block.AbsoluteGapAckBlockStart);
                                    _tempGapBlocks.Add(block);
                                }
                                _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(i + 1, _GapAckBlocks.Count - i - 1));
                                found = true;
                            }
                            else if (block.AbsoluteGapAckBlockEnd == tsn)
                            {
                                _tempGapBlocks = new List<GapAckBlock>();
                                _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(0, i));
                                block.AbsoluteGapAckBlockEnd = DataChunk.DecrementTSN(block.AbsoluteGapAckBlockEnd);
                                _tempGapBlocks.Add(block);
                                _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(i + 1, _GapAckBlocks.Count - i - 1));
                                found = true;
                            }
                            else if (DataChunk.CompareTsns(block.AbsoluteGapAckBlockStart, tsn) == 2
                                && DataChunk.CompareTsns(block.AbsoluteGapAckBlockEnd, tsn) == 1)
                            {
                                // The block is split around tsn. Example: [12-16] and Remove(14)
                                // gives [12-13],[15-16].
                                _tempGapBlocks = new List<GapAckBlock>();
                                _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(0, i));
                                long originalEnd = block.AbsoluteGapAckBlockEnd;
                                block.AbsoluteGapAckBlockEnd = DataChunk.DecrementTSN(tsn);
                                _tempGapBlocks.Add(block);
                                _tempGapBlocks.Add(new GapAckBlock(DataChunk.IncrementTSN(tsn), originalEnd));
                                _tempGapBlocks.AddRange(_GapAckBlocks.GetRange(i + 1, _GapAckBlocks.Count - i - 1));
                                found = true;
                            }
                        }

                        ++i;
                    }

                    // Still null when tsn lies in no block, which leaves the list as it was.
                    if (_tempGapBlocks != null)
                    {
                        _GapAckBlocks = _tempGapBlocks;
                    }
                }

                return returnVal;
            }
        }

        //Section in Sctp for processing FORWARD TSNs
        // 1. FORWARD TSNs are processed by moving the cumulative TSN out to 
        //    the specified point. This also has the effect of moving the queue
        //    base to the next TSN after that one, moving up all TSNs currently
        //    in queue to reflect this. In-order delivery, which is attained
        //    at the queue level by "overlaying" TSNs on a unit-spaced timeline,
        //    is not affected by this type of command, because is an unambiguous
        //    instruction for TSN movement. Gap ack blocks are also recalculated
        //    in this case.
        // 2. If the Forward TSN chunk is invalid, it is ignored, and the method
        //    below will return false. Otherwise it will return true.
        public bool ProcessForwardTsnChunk(ForwardTsnChunk fwd)
        {
            long tsn = fwd.NewCumulativeTsnAck;
            lock (_Lock)
            {
                // Accepted only when the new cumulative TSN is later than the current point; equal
                // or older values return false and change nothing. Purge takes the same lock
                // again, which is fine because C# locks are reentrant.
                if (DataChunk.CompareTsns(_CumulativeACKPoint, tsn) == 2)
                {
                    Purge(tsn);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }
    }
}
