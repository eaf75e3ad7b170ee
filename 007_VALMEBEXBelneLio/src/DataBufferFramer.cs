namespace VALMEBEX.BelneLio {
    /// <summary>
    /// Buffers and frames a single data stream.
    /// </summary>
    public class DataBufferFramer {

        /// <summary>
        /// Shared by all framers. Buffers from Take are given back through Free.
        /// </summary>
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(DataBufferFramer));

        private DataBuffer _DataBuffer;
        private int _ReadIndex;
        private int _WriteIndex;

        /// <summary>
        /// Creates a new data buffer framer.
        /// </summary>
        public DataBufferFramer() : base() {
            // Starts at 4096 bytes and grows by doubling as needed.
            _DataBuffer = _DataBufferPool.Take(4096);
        }

        /// <summary>
        /// Destroys the framer and frees its underlying resources.
        /// </summary>
        public void Destroy() {
            _DataBuffer.Free();
        }

        /// <summary>
        /// Gets the footprint.
        /// </summary>
        public int Footprint {
            get { return _DataBuffer.Length; }
        }

        /// <summary>
        /// Gets the available data buffer.
        /// </summary>
        public DataBuffer AvailableDataBuffer {
            get { return _DataBuffer.Subset(_ReadIndex, AvailableLength); }
        }

        /// <summary>
        /// Gets the available length.
        /// </summary>
        public int AvailableLength {
            get { return _WriteIndex - _ReadIndex; }
        }

        /// <summary>
        /// Gets the available data buffer as a hex string.
        /// </summary>
        public string GetHexString() {
            return _DataBuffer.Subset(_ReadIndex, AvailableLength).ToHexString();
        }

        /// <summary>
        /// Writes the data buffer to the framer.
        /// </summary>
        /// <param name="dataBuffer">The data buffer.</param>
        public void Write(DataBuffer dataBuffer) {
            // Doubles until the unread data plus the new bytes fit. For example, capacity 4096
            // with write index 4000 and a 200-byte write becomes 8192. Indexes stay valid because
            // the contents are copied from offset 0.
            while ((_WriteIndex + dataBuffer.Length) > _DataBuffer.Length) {
                var newDataBuffer = DataBuffer.Allocate(_DataBuffer.Length * 2);
                newDataBuffer.Write(_DataBuffer);
                _DataBuffer.Free();
                _DataBuffer = newDataBuffer;
            }
            _DataBuffer.Write(dataBuffer, _WriteIndex);
            _WriteIndex += dataBuffer.Length;
        }

        /// <summary>
        /// Reads and consumes the next complete frame. If no complete frames are available, returns null.
        /// </summary>
        /// <param name="getFrameLength">A function that gets the frame length.</param>
        public DataBuffer Read(Function1<DataBuffer, int> getFrameLength) {

            // A frame length of zero or less, or one longer than the available bytes, means the
            // frame is incomplete. In that case nothing is consumed.
            if (AvailableLength > 0) {
                var frameLength = getFrameLength(AvailableDataBuffer);
                if ((frameLength > 0) && (frameLength <= AvailableLength)) {
                    var frameDataBuffer = _DataBuffer.Subset(_ReadIndex, frameLength);
                    _ReadIndex += frameLength;
                    return frameDataBuffer;
                }
            }

            // Compacts only when no frame was returned. Unread bytes move to offset 0 of a new
            // buffer of the same size. For example, read index 100 and write index 150 leave 50
            // bytes at 0.
            if (_ReadIndex > 0) {
                var newDataBuffer = _DataBufferPool.Take(_DataBuffer.Length);
                newDataBuffer.Write(AvailableDataBuffer);
                _DataBuffer.Free();
                _DataBuffer = newDataBuffer;
                _WriteIndex -= _ReadIndex;
                _ReadIndex = 0;
            }

            return null;
        }
    }
}
