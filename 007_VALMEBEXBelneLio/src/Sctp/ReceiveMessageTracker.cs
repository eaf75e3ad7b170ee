/*
 * Pairs the first and last fragments of incoming messages by TSN to tell when a whole message has
 * arrived. Track files each beginning or ending DATA chunk into a TSN-ordered list of two-slot
 * entries, starting a new entry or filling the empty slot of a matching one. GetRaisableMessages
 * returns and removes each entry with both ends known and its TSN range acknowledged; an ordered
 * entry must also be next in its stream. That call then advances the stream's expected sequence
 * number.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Sctp
{
    class ReceiveMessageTracker
    {
        readonly TransmissionControlBlock _RelatedTransmissionControlBlock;

        // one item per message: either has a beginning or the ending, but may have both, may also have two adjacent messages
        readonly List<DataChunk[]> _Messages = new List<DataChunk[]>();

        public ReceiveMessageTracker(TransmissionControlBlock transmissionControlBlock)
        {
            _RelatedTransmissionControlBlock = transmissionControlBlock;
        }

        public void Track(DataChunk chunk)
        {
            if (!chunk.Beginning && !chunk.Ending)
            {
                return;
            }

            // Entries are visited in TSN order. CompareTsns is read here as 0 for equal TSNs, 1
            // when the first comes after the second and 2 when it comes before.
            for (int i = 0; i < _Messages.Count; i++)
            {
                if (chunk.Beginning)
                {
                    if (_Messages[i][0] == null)
                    {
                        // This entry has only an ending, at or after the new beginning. If both
                        // chunks are unordered, or they share stream and sequence number, the
                        // beginning fills the empty slot. Otherwise the beginning starts its own
                        // entry in front.
                        if (DataChunk.CompareTsns(_Messages[i][1].Tsn, chunk.Tsn) != 2)
                        {
                            if (_Messages[i][1].Unordered && chunk.Unordered ||
                                _Messages[i][1].StreamIdentifier == chunk.StreamIdentifier &&
                                _Messages[i][1].StreamSequenceNumber == chunk.StreamSequenceNumber)
                            {
                                _Messages[i][0] = chunk;
                                return;
                            }

                            InsertNew(i, chunk);
                            return;
                        }
                    }
                    else
                    {
                        // A TSN equal to a stored beginning is a duplicate and is ignored.
                        if (DataChunk.CompareTsns(_Messages[i][0].Tsn, chunk.Tsn) == 0)
                        {
                            return;
                        }

                        // The stored beginning is earlier, so the new one belongs further along.
                        // The exception is a new beginning inside an unordered message whose
                        // ending is later; then the entry is split.
                        if (DataChunk.CompareTsns(_Messages[i][0].Tsn, chunk.Tsn) == 2)
                        {
                            if (_Messages[i][1] != null && _Messages[i][0].Unordered && chunk.Unordered &&
                                DataChunk.CompareTsns(_Messages[i][1].Tsn, chunk.Tsn) == 1)
                            {
                                SplitAndInsert(i, chunk);
                                return;
                            }

                            continue;
                        }
                        else
                        {
                            InsertNew(i, chunk);
                            return;
                        }
                    }
                }
                else
                {
                    // This entry has no ending yet. An ending earlier than its beginning goes in
                    // front. Otherwise the ending closes the entry when it is the same message,
                    // and any other case moves on.
                    if (_Messages[i][1] == null)
                    {
                        if (DataChunk.CompareTsns(_Messages[i][0].Tsn, chunk.Tsn) == 1)
                        {
                            InsertNew(i, chunk);
                            return;
                        }

                        if (_Messages[i][0].Unordered && chunk.Unordered ||
                            _Messages[i][0].StreamIdentifier == chunk.StreamIdentifier &&
                            _Messages[i][0].StreamSequenceNumber == chunk.StreamSequenceNumber)
                        {
                            _Messages[i][1] = chunk;
                            return;
                        }
                    }
                    else
                    {
                        if (DataChunk.CompareTsns(_Messages[i][1].Tsn, chunk.Tsn) == 0)
                        {
                            return;
                        }

                        // The stored ending is later. Split the entry when both chunks are
                        // unordered and its beginning precedes this ending; otherwise insert in
                        // front.
                        if (DataChunk.CompareTsns(_Messages[i][1].Tsn, chunk.Tsn) == 1)
                        {
                            if (_Messages[i][0] != null && _Messages[i][1].Unordered && chunk.Unordered &&
                                DataChunk.CompareTsns(_Messages[i][0].Tsn, chunk.Tsn) == 2)
                            {
                                SplitAndInsert(i, chunk);
                                return;
                            }
                            else
                            {
                                InsertNew(i, chunk);
                                return;
                            }
                        }
                    }
                }
            }

            InsertNew(_Messages.Count, chunk);
        }

        void InsertNew(int index, DataChunk chunk)
        {
            if (chunk.Beginning && chunk.Ending)
            {
                _Messages.Insert(index, new DataChunk[] {chunk, chunk});
            }
            else if (chunk.Beginning)
            {
                _Messages.Insert(index, new DataChunk[] {chunk, null});
            }
            else
            {
                _Messages.Insert(index, new DataChunk[] {null, chunk});
            }
        }

        /// <summary>
        /// Replaces one entry in place with two or three, in TSN order. With stored beginning B,
        /// stored ending E and new chunk C: a complete C gives [B,-],[C,C],[-,E]; a beginning C
        /// gives [B,-],[C,E]; an ending C gives [B,C],[-,E].
        /// </summary>
        void SplitAndInsert(int index, DataChunk chunk)
        {
            var chunks = _Messages[index];

            DataChunk[][] newChunks;
            if (chunk.Beginning && chunk.Ending)
            {
                newChunks = new DataChunk[][]
                {
                    new DataChunk[] { chunks[0], null },
                    new DataChunk[] {chunk, chunk},
                    new DataChunk[] { null, chunks[1]}
                };
            }
            else if (chunk.Beginning)
            {
                newChunks = new DataChunk[][]
                {
                    new DataChunk[] { chunks[0], null },
                    new DataChunk[] {chunk, chunks[1]}
                };
            }
            else
            {
                newChunks = new DataChunk[][]
                {
                    new DataChunk[] { chunks[0], chunk },
                    new DataChunk[] { null, chunks[1]}
                };
            }

            _Messages.RemoveAt(index);
            foreach (var newChunk in newChunks)
            {
                _Messages.Insert(index, newChunk);
                index++;
            }
        }

        public List<DataChunk[]> GetRaisableMessages(long cumulativeTsn, List<GapAckBlock> gapAckBlocks)
        {
            List<DataChunk[]> chunksToReturn = new List<DataChunk[]>();

            foreach(var chunks in _Messages)
            {
                if (chunks[0] != null && chunks[1] != null)
                {
                    Stream relatedStream =
                        _RelatedTransmissionControlBlock.InboundStreams.GetStream(chunks[0].StreamIdentifier);

                    // Unordered messages can be raised at once; ordered ones only when their
                    // sequence number is the stream's next expected one. The list is in TSN order
                    // and the counter advances as entries are accepted, so SSN 5 and 6 both rise
                    // in one call when the counter starts at 5.
                    if (chunks[0].Unordered || chunks[0].StreamSequenceNumber == relatedStream.NextSsn)
                    {
                        if (IsMessageComplete(chunks[0].Tsn, chunks[1].Tsn, cumulativeTsn, gapAckBlocks))
                        {
                            chunksToReturn.Add(chunks);
                            if (!chunks[0].Unordered)
                            {
                                relatedStream.NextSsn = DataChunk.IncrementSSN(relatedStream.NextSsn);
                            }
                        }
                    }
                }
            }

            // Removal waits until after the scan because a List cannot change while it is being
            // enumerated.
            foreach(var returnedChunks in chunksToReturn)
            {
                _Messages.Remove(returnedChunks);
            }

            return chunksToReturn;
        }

        bool IsMessageComplete(long startTsn, long endTsn, long cumulativeTsn, List<GapAckBlock> gapAckBlocks)
        {
            // A message is complete when the cumulative TSN has reached its ending, or when a
            // single gap-ack block spans from its beginning to its ending.
            if (DataChunk.CompareTsns(cumulativeTsn, endTsn) != 2)
            {
                return true;
            }

            if (gapAckBlocks != null)
            {
                foreach (GapAckBlock block in gapAckBlocks)
                {
                    if (DataChunk.CompareTsns(block.AbsoluteGapAckBlockStart, startTsn) != 1 && DataChunk.CompareTsns(block.AbsoluteGapAckBlockEnd, endTsn) != 2)
                    {
                        return true;
                    }
                }
            }
            return false;
        }
    }
}
