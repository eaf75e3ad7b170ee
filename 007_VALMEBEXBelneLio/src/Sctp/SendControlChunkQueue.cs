using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Sctp
{
    /// This class is used to facilitate operations in the Transmission Control
    /// Block that deal with Control Chunks on the send side of SCTP. All
    /// control chunks that are being sent must go through this queue. All the
    /// user has to do is specify what control chunk is being sent and on which
    /// Association. All other information is taken care of by the engine. See
    /// Control Chunks for more information about the Control Chunks in the
    /// engine. Even though this is a queue, it does not order the Chunks in
    /// any particular way like a Send Data Queue does. This implementation
    /// was chosen in order to facilitate sending Control Chunks based SacTP
    /// Association State and Control Chunk types. For instance, a Receive-Ready
    /// state is required to send SHUTDOWN and SACK chunks but not ABORT chunks.
    class SendControlChunkQueue
    {
        private List<ControlChunk> controlChunks = new List<ControlChunk>();

        /// Creates a new send control chunk queue.
        public SendControlChunkQueue()
        {
            controlChunks = new List<ControlChunk>();
        }

        /// Enques the specified Control Chunk.
        /// controlChunk - Control Chunk to enque.
        public void Enqueue(ControlChunk controlChunk)
        {
            // No ordering by chunk type; chunks leave in the order they were added.
            controlChunks.Add(controlChunk);
        }

        /// Dequeues a Control Chunk.
        /// Returns the next chunk on the queue, or null if the queue is empty.
        public ControlChunk Dequeue()
        {
            ControlChunk controlChunk = null;
            // An empty queue returns null instead of throwing.
            if (controlChunks != null && controlChunks.Count > 0)
            {
                controlChunk = controlChunks[0];
                // Removing index 0 shifts the remaining items, so the cost grows with queue
                // length.
                controlChunks.RemoveAt(0);
            }
            return controlChunk;
        }

        /// Peeks at the next Control Chunk in the queue, but does not remove it.
        /// Returns the first Control Chunk in the queue, or null if there is non in queue
        public ControlChunk Peek()
        {
            ControlChunk controlChunk = null;
            if (controlChunks != null && controlChunks.Count > 0)
            {
                // Same chunk that Dequeue would return next, left in place.
                controlChunk = controlChunks[0];
            }
            return controlChunk;
        }

        /// Returns the count of the chunks currently in the Control Chunk Queue.
        public int Count
        {
            get { return controlChunks.Count; }
        }

        /// <summary>
        /// Drops every pending control chunk without sending any of them.
        /// </summary>
        public void RemoveAll()
        {
            controlChunks.Clear();
        }
    }
}
