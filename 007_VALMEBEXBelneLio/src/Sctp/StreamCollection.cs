/*
 * Hands out one Stream per stream id. Each Stream is created on first request, and the same
 * instance is returned afterwards. The dictionary is guarded by a lock, so concurrent callers
 * share one instance per id.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Sctp {
    internal class StreamCollection {

        /// <summary>
        /// Set from the constructor argument and not changed by GetStream, so it is not the number
        /// of streams created.
        /// </summary>
        public int Count { get; private set; }
        private Dictionary<string, Stream> _Streams;
        private object _Lock = new object();

        public StreamCollection(int numStreams) {
            if (numStreams <= 0) {
                throw new Exception("SCTP: number of streams must be positive.");
            }

            Count = numStreams;
            _Streams = new Dictionary<string, Stream>();
        }

        public Stream GetStream(int streamId) {
            string idString = streamId.ToString();
            lock (_Lock) {
                if (!_Streams.ContainsKey(idString)) {
                    this._Streams[idString] = new Stream(streamId);
                }
                return this._Streams[idString];
            }
        }
    }
}
