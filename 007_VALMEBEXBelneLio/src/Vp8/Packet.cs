using System;

namespace VALMEBEX.BelneLio.Vp8
{
    /// <summary>
    /// This class represents a VP8 RTP packet, based on the 
    /// <a href="http://tools.ietf.org/html/draft-ietf-payload-vp8-17">Payload Format for VP8</a> 
    /// Internet-Draft.
    /// </summary> 
    /// <remarks>
    /// <p>One VP8 frame MAY be broken into multiple VP8 partitions. If it is, each VP8
    /// partition SHALL be sent in its own set of RTP packets. An RTP packet SHALL
    /// NOT have data from more than one VP8 partition.</p>
    /// <p>The S bit MUST be set to 1 for the first packet of each encoded VP8 partition, and
    /// to 0 for all other packets. This enables a decoder to find the start of the
    /// first keyframe from the first received packet of each partition.</p>
    /// <p>The PID field SHOULD be present only if the S bit equal to 1 and PartID = 0. All
    /// other packets SHOULD not include the PID field.</p>
    /// </remarks>
    internal class Packet
    {
        #region Properties

        #region Control Bits

        /// <summary>
        /// If true, this RTP packet contains control bits from the X extended control bits field.
        /// </summary>
        public bool ExtendedControlBitsPresent
        {
            // Byte 0 bit 0 is the X flag. When it is clear, byte 1 does not exist and every
            // optional field is absent.
            get { return Buffer.Read1(0, 0); }
            private set { Buffer.Write1(value, 0, 0); }
        }

        /// <summary>
        /// True if frame is NOT a reference frame.
        /// </summary>
        public bool NonReferenceFrame
        {
            // Bit 1 of byte 0 is not read or written by this class.
            get { return Buffer.Read1(0, 2); }
            set { Buffer.Write1(value, 0, 2); }
        }

        /// <summary>
        /// True if this RTP packet is the first packet in a VP8 partition.
        /// </summary>
        public bool StartOfPartition
        {
            get { return Buffer.Read1(0, 3); }
            set { Buffer.Write1(value, 0, 3); }
        }

        /// <summary>
        /// The partition index, indicating which VP8 partition this RTP packet is part of.
        /// </summary>
        public int PartitionIndex
        {
            // Partition index is the 3-bit field starting at bit 5 of byte 0, so values range 0 to
            // 7.
            get { return Buffer.Read3(0, 5); }
            set { Buffer.Write3(value, 0, 5); }
        }

        /// <summary>
        /// If true, this RTP packet contains a PictureID field.
        /// </summary>
        public bool PictureIdPresent
        {
            // The presence flags in byte 1 are gated on X, so byte 1 is never read from a header
            // that lacks it.
            get { return ExtendedControlBitsPresent && Buffer.Read1(1, 0); }
            private set { Buffer.Write1(value, 1, 0); }
        }

        /// <summary>
        /// If true, this RTP packet contains a TL0PICIDX field.
        /// </summary>
        public bool TemporalLevelZeroIndexPresent
        {
            get { return ExtendedControlBitsPresent && Buffer.Read1(1, 1); }
            private set { Buffer.Write1(value, 1, 1); }
        }

        /// <summary>
        /// If true, this RTP packet contains a TID/Y/KEYIDX field.
        /// </summary>
        public bool TemporalLayerIndexPresent
        {
            get { return ExtendedControlBitsPresent && Buffer.Read1(1, 2); }
            private set { Buffer.Write1(value, 1, 2); }
        }

        /// <summary>
        /// If true, this RTP packet contains a KEYIDX field.
        /// </summary>
        public bool KeyIndexPresent
        {
            get { return ExtendedControlBitsPresent && Buffer.Read1(1, 3); }
            private set { Buffer.Write1(value, 1, 3); }
        }

        /// <summary>
        /// If true, this RTp packet contains a M bit for the PictureID field.
        /// </summary>
        public bool PictureIdExtensionPresent
        {
            get { return PictureIdPresent && Buffer.Read1(2, 0); }
            private set { Buffer.Write1(value, 2, 0); }
        }

        #endregion

        #region Fields

        /// <summary>
        /// An incrementing picture ID. This value is optional.
        /// </summary>
        public int PictureId
        {
            get
            {
                // Returns -1 when absent. Otherwise the value is 7 bits (0 to 127) or 15 bits (up
                // to 32767), starting after the M bit at byte 2.
                if (PictureIdPresent)
                {
                    if (PictureIdExtensionPresent)
                    {
                        return Buffer.Read15(2, 1);
                    }
                    else
                    {
                        return Buffer.Read7(2, 1);
                    }
                }
                else
                {
                    return -1;
                }
            }
            set
            {
                // The setter grows the header as needed. The resize comes before the flags are
                // set, because the flag bytes may be the ones being inserted.
                if (ExtendedControlBitsPresent)
                {
                    if (PictureIdPresent)
                    {
                        if (!PictureIdExtensionPresent && value > 127)
                        {
                            // Without M, a value over 127 needs the second PictureID byte,
                            // inserted at offset 3 right after the first.
                            ResizeBuffer(Buffer.Length + 1, 3);
                            PictureIdExtensionPresent = true;
                        }
                    }
                    else
                    {
                        // With X but no I, both PictureID bytes are inserted at offset 2, and the
                        // 15-bit form is always chosen here.
                        ResizeBuffer(Buffer.Length + 2, 2);
                        PictureIdPresent = true;
                        PictureIdExtensionPresent = true;
                    }
                }
                else
                {
                    // With no X, three bytes are inserted at offset 1: the extended control byte
                    // and a 15-bit PictureID.
                    ResizeBuffer(Buffer.Length + 3, 1);
                    ExtendedControlBitsPresent = true;
                    PictureIdPresent = true;
                    PictureIdExtensionPresent = true;
                }

                // The field never shrinks, so a 15-bit field keeps the 15-bit form even for values
                // up to 127.
                if (PictureIdExtensionPresent)
                {
                    Buffer.Write15(value, 2, 1);
                }
                else
                {
                    Buffer.Write7(value, 2, 1);
                }
            }
        }

        /// <summary>
        /// Grows the buffer by inserting newLength - Length bytes at offset, keeping the bytes
        /// before offset where they are.
        /// </summary>
        private void ResizeBuffer(int newLength, int offset)
        {
            // A pooled buffer that cannot grow in place is swapped for a new pooled one. Code
            // holding the old Buffer must not use it after this call, since it is freed.
            if (Buffer.IsPooled && !Buffer.CanResize(newLength, offset))
            {
                var previous = Buffer;
                var next = _DataBufferPool.Take(newLength, false, true);
                next.Write(previous.Subset(0, offset));
                // Example: length 10, newLength 12, offset 2 keeps bytes 0..1, moves bytes 2..9 to
                // 4..11, and leaves a gap at 2..3.
                next.Write(previous.Subset(offset), offset + (newLength - previous.Length));
                Buffer = next;
                previous.Free();
            }
            else
            {
                Buffer.Resize(newLength, offset, true);
            }
        }

        /// <summary>
        /// The temporal level zero index. This value is optional.
        /// </summary>
        public int TemporalLevelZeroIndex
        {
            get
            {
                var offset = 2;
                if (PictureIdPresent)
                {
                    offset++;
                    if (PictureIdExtensionPresent)
                    {
                        offset++;
                    }
                }

                if (TemporalLevelZeroIndexPresent)
                {
                    return Buffer.Read8(offset);
                }
                else
                {
                    return -1;
                }
            }
            // This setter does not add the field or set the L bit. Only use it when the header
            // already has the L flag and room for the byte.
            set
            {
                var offset = 2;
                if (PictureIdPresent)
                {
                    offset++;
                    if (PictureIdExtensionPresent)
                    {
                        offset++;
                    }
                }
                Buffer.Write8(value, offset);
            }
        }

        /// <summary>
        /// The temporal layer index. This value is optional.
        /// </summary>
        public int TemporalLayerIndex
        {
            // TID, Y and KEYIDX share one byte after TL0PICIDX. TID is its first 2 bits (0 to 3).
            get
            {
                var offset = 2;
                if (PictureIdPresent)
                {
                    offset++;
                    if (PictureIdExtensionPresent)
                    {
                        offset++;
                    }
                }
                if (TemporalLevelZeroIndexPresent)
                {
                    offset++;
                }

                if (TemporalLayerIndexPresent)
                {
                    return Buffer.Read2(offset, 0);
                }
                else
                {
                    return -1;
                }
            }
            private set
            {
                var offset = 2;
                if (PictureIdPresent)
                {
                    offset++;
                    if (PictureIdExtensionPresent)
                    {
                        offset++;
                    }
                }
                if (TemporalLevelZeroIndexPresent)
                {
                    offset++;
                }
                Buffer.Write2(value, offset, 0);
            }
        }

        /// <summary>
        /// If true, this RTP packet is a synchronize point.
        /// </summary>
        public bool LayerSync
        {
            // Y is bit 2 of the shared byte. That byte exists when either T or K is set, so both
            // gate the read.
            get
            {
                var offset = 2;
                if (PictureIdPresent)
                {
                    offset++;
                    if (PictureIdExtensionPresent)
                    {
                        offset++;
                    }
                }
                if (TemporalLevelZeroIndexPresent)
                {
                    offset++;
                }

                if (TemporalLayerIndexPresent || KeyIndexPresent)
                {
                    return Buffer.Read1(offset, 2);
                }
                else
                {
                    return false;
                }
            }
            private set
            {
                var offset = 2;
                if (PictureIdPresent)
                {
                    offset++;
                    if (PictureIdExtensionPresent)
                    {
                        offset++;
                    }
                }
                if (TemporalLevelZeroIndexPresent)
                {
                    offset++;
                }
                Buffer.Write1(value, offset, 2);
            }
        }

        /// <summary>
        /// An incrementing key index. This value is optional.
        /// </summary>
        public int KeyIndex
        {
            // KEYIDX is 5 bits starting at bit 3 of the shared byte, so values range 0 to 31.
            get
            {
                var offset = 2;
                if (PictureIdPresent)
                {
                    offset++;
                    if (PictureIdExtensionPresent)
                    {
                        offset++;
                    }
                }
                if (TemporalLevelZeroIndexPresent)
                {
                    offset++;
                }

                if (KeyIndexPresent)
                {
                    return Buffer.Read5(offset, 3);
                }
                else
                {
                    return -1;
                }
            }
            private set
            {
                var offset = 2;
                if (PictureIdPresent)
                {
                    offset++;
                    if (PictureIdExtensionPresent)
                    {
                        offset++;
                    }
                }
                if (TemporalLevelZeroIndexPresent)
                {
                    offset++;
                }
                Buffer.Write5(value, offset, 3);
            }
        }

        /// <summary>
        /// The data buffer.
        /// </summary>
        public DataBuffer Buffer
        {
            get;
            private set;
        }

        #endregion

        #region Calculated Fields

        /// <summary>
        /// The fixed header length of a RTP packet in bytes.
        /// </summary>
        public static int FixedHeaderLength
        {
            get
            {
                // The one required byte holding X, N, S and the partition index.
                return 1;
            }
        }

        /// <summary>
        /// The variable header length of a RTP packet in bytes.
        /// </summary>
        public int VariableHeaderLength
        {
            get
            {
                return CalculateVariableHeaderLength(ExtendedControlBitsPresent, PictureIdPresent, PictureIdExtensionPresent, TemporalLevelZeroIndexPresent, TemporalLayerIndexPresent, KeyIndexPresent);
            }
        }

        private static int CalculateVariableHeaderLength(bool extendedControlBitsPresent, bool pictureIdPresent, bool pictureIdExtensionPresent, bool temporalLevelZeroIndexPresent, bool temporalLayerIndexPresent, bool keyIndexPresent)
        {
            return (extendedControlBitsPresent ? 1 : 0) + (pictureIdPresent ? (pictureIdExtensionPresent ? 2 : 1) : 0) + (temporalLevelZeroIndexPresent ? 1 : 0) + (keyIndexPresent || temporalLayerIndexPresent ? 1 : 0);
        }

        /// <summary>
        /// The length of the header, fixed and variable, of the RTP packet in bytes.
        /// </summary>
        public int HeaderLength
        {
            get
            {
                return FixedHeaderLength + VariableHeaderLength;
            }
        }

        /// <summary>
        /// The header of the data buffer.
        /// </summary>
        public DataBuffer Header
        {
            get
            {
                return Buffer.Subset(0, HeaderLength);
            }
        }

        /// <summary>
        /// The offset of the payload within the RTP packet data buffer. Is equal to the length of the 
        /// RTP packet header (including both the fixed and variable fields).
        /// </summary>
        public int PayloadOffset
        {
            get
            {
                return HeaderLength;
            }
        }

        /// <summary>
        /// The length of the payload in bytes of this RTP packet.
        /// </summary>
        public int PayloadLength
        {
            get
            {
                if (Buffer == null)
                {
                    return 0;
                }
                // A buffer shorter than the header computed from its flags is treated as having no
                // payload.
                var value = Buffer.Length - HeaderLength;
                return value >= 0 ? value : 0;
            }
        }

        /// <summary>
        /// The payload of the RTP packet that does not contain header.
        /// </summary>
        public DataBuffer Payload
        {
            get
            {
                if (PayloadLength < 0)
                {
                    return null;
                }
                return Buffer.Subset(PayloadOffset);
            }
            set
            {
                var offset = HeaderLength;
                // The constructor and Wrap ask for the length the buffer already has, so there
                // only the copy after the header takes place.
                ResizeBuffer(offset + value.Length, offset);
                Buffer.Write(value, offset);
            }
        }

        #endregion

        #endregion

        #region Initialization

        private Packet()
        {
        }

        /// <summary>
        /// The Packet constructor.
        /// </summary>
        /// <param name="payload">The payload of the RTP packet stored in a data buffer.</param>
        /// <param name="startOfPartition">True if this packet is the first packet in a VP8 partition.</param>
        public Packet(DataBuffer payload, bool startOfPartition)
            : this(payload, startOfPartition, false)
        {
        }

        /// <summary>
        /// The Packet constructor.
        /// </summary>
        /// <param name="payload">The payload of the RTP packet stored in a data buffer.</param>
        /// <param name="startOfPartition">True if this packet is the first packet in a VP8 partition.</param>
        /// <param name="nonReferenceFrame">True if frame is NOT a reference frame.</param>
        public Packet(DataBuffer payload, bool startOfPartition, bool nonReferenceFrame)
            : this(payload, startOfPartition, nonReferenceFrame, 0)
        {
        }

        /// <summary>
        /// The Packet constructor.
        /// </summary>
        /// <param name="payload">The payload of the RTP packet stored in a data buffer.</param>
        /// <param name="startOfPartition">True if this packet is the first packet in a VP8 partition.</param>
        /// <param name="nonReferenceFrame">True if frame is NOT a reference frame.</param>
        /// <param name="partitionIndex">The VP8 partition index for the RTP packet.</param>
        public Packet(DataBuffer payload, bool startOfPartition, bool nonReferenceFrame, int partitionIndex)
            : this(payload, startOfPartition, nonReferenceFrame, partitionIndex, -1)
        {
        }

        /// <summary>
        /// The Packet constructor.
        /// </summary>
        /// <param name="payload">The payload of the RTP packet stored in a data buffer.</param>
        /// <param name="startOfPartition">True if this packet is the first packet in a VP8 partition.</param>
        /// <param name="nonReferenceFrame">True if frame is NOT a reference frame.</param>
        /// <param name="partitionIndex">The VP8 partition index for the RTP packet.</param>
        /// <param name="pictureId">An incrementing picture ID. This value is optional.</param>
        public Packet(DataBuffer payload, bool startOfPartition, bool nonReferenceFrame, int partitionIndex, int pictureId)
            : this(payload, startOfPartition, nonReferenceFrame, partitionIndex, pictureId, -1, -1, false)
        {
        }

        /// <summary>
        /// The Packet constructor.
        /// </summary>
        /// <param name="payload">The payload of the RTP packet stored in a data buffer.</param>
        /// <param name="startOfPartition">True if this packet is the first packet in a VP8 partition.</param>
        /// <param name="nonReferenceFrame">True if frame is NOT a reference frame.</param>
        /// <param name="partitionIndex">The VP8 partition index for the RTP packet.</param>
        /// <param name="pictureId">An incrementing picture ID. This value is optional.</param>
        /// <param name="temporalLevelZeroIndex">The temporal level zero index. This value is optional.</param>
        /// <param name="temporalLayerIndex">The temporal layer index. This value is optional.</param>
        /// <param name="layerSync">If true, this RTP packet is a synchronize point.</param>
        public Packet(DataBuffer payload, bool startOfPartition, bool nonReferenceFrame, int partitionIndex, int pictureId, int temporalLevelZeroIndex, int temporalLayerIndex, bool layerSync)
            : this(payload, startOfPartition, nonReferenceFrame, partitionIndex, pictureId, temporalLevelZeroIndex, temporalLayerIndex, layerSync, -1)
        {
        }

        /// <summary>
        /// The Packet constructor.
        /// </summary>
        /// <param name="payload">The payload of the RTP packet stored in a data buffer.</param>
        /// <param name="startOfPartition">True if this packet is the first packet in a VP8 partition.</param>
        /// <param name="nonReferenceFrame">True if frame is NOT a reference frame.</param>
        /// <param name="partitionIndex">The VP8 partition index for the RTP packet.</param>
        /// <param name="pictureId">An incrementing picture ID. This value is optional.</param>
        /// <param name="temporalLevelZeroIndex">The temporal level zero index. This value is optional.</param>
        /// <param name="temporalLayerIndex">The temporal layer index. This value is optional.</param>
        /// <param name="layerSync">If true, this RTP packet is a synchronize point.</param>
        /// <param name="keyIndex">An incrementing key index. This value is optional.</param>
        public Packet(DataBuffer payload, bool startOfPartition, bool nonReferenceFrame, int partitionIndex, int pictureId, int temporalLevelZeroIndex, int temporalLayerIndex, bool layerSync, int keyIndex)
        {
            // -1 means a field is absent. X is set whenever any optional field is present, and
            // PictureID values over 127 select the 15-bit form.
            var pictureIdPresent = pictureId != -1;
            var temporalLevelZeroPresent = temporalLevelZeroIndex != -1;
            var temporalLayerIndexPresent = temporalLayerIndex != -1;
            var keyIndexPresent = keyIndex != -1;
            var pictureIdExtensionPresent = pictureIdPresent && pictureId > 127;
            var extendedControlBitsPresent = pictureIdPresent || temporalLevelZeroPresent || temporalLayerIndexPresent || keyIndexPresent;

            var headerLength = FixedHeaderLength + CalculateVariableHeaderLength(extendedControlBitsPresent, pictureIdPresent, pictureIdExtensionPresent, temporalLevelZeroPresent, temporalLayerIndexPresent, keyIndexPresent);
            // The buffer is allocated at its final size, header plus payload, or header only when
            // payload is null.
            var dataBuffer = payload == null ? DataBuffer.Allocate(headerLength) : DataBuffer.Allocate(headerLength + payload.Length);

            // set bits
            Buffer = dataBuffer;
            // Flags must be written before the values, because each field's offset is computed
            // from the flags ahead of it.
            ExtendedControlBitsPresent = extendedControlBitsPresent;
            NonReferenceFrame = nonReferenceFrame;
            StartOfPartition = startOfPartition;
            PartitionIndex = partitionIndex;
            if (extendedControlBitsPresent)
            {
                PictureIdPresent = pictureIdPresent;
                TemporalLevelZeroIndexPresent = temporalLevelZeroPresent;
                TemporalLayerIndexPresent = temporalLayerIndexPresent;
                KeyIndexPresent = keyIndexPresent;

                if (pictureIdPresent)
                {
                    // M is set before PictureId so the PictureId setter finds room already
                    // allocated and does not resize.
                    PictureIdExtensionPresent = pictureIdExtensionPresent;
                    PictureId = pictureId;
                }

                if (temporalLevelZeroPresent)
                {
                    TemporalLevelZeroIndex = temporalLevelZeroIndex;
                }

                if (temporalLayerIndexPresent)
                {
                    TemporalLayerIndex = temporalLayerIndex;
                }

                if (temporalLayerIndexPresent || keyIndexPresent)
                {
                    // Y lives in the shared T/K byte, so it is written only when that byte was
                    // allocated.
                    LayerSync = layerSync;
                }

                if (keyIndexPresent)
                {
                    KeyIndex = keyIndex;
                }
            }

            if (payload != null)
            {
                Payload = payload;
            }
        }

        #endregion

        #region Methods

        /// <summary>
        /// Returns a VP8 RTP packet that wraps the data buffer.
        /// </summary>
        /// <param name="packetBuffer">The RTP packet data buffer.</param>
        /// <returns>The wrapped VP8 RTP packet.</returns>
        public static Packet Wrap(DataBuffer packetBuffer)
        {
            // Reads the descriptor in place over the given buffer. Any exception raised while
            // reading is logged and turned into null.
            try
            {
                var offset = 0;
                var packet = new Packet
                {
                    Buffer = packetBuffer
                };

                offset++;
                if (packet.ExtendedControlBitsPresent)
                {
                    offset++;
                    if (packet.PictureIdPresent)
                    {
                        if (packet.PictureIdExtensionPresent)
                        {
                            offset += 2;
                        }
                        else
                        {
                            offset++;
                        }
                    }
                    if (packet.TemporalLevelZeroIndexPresent)
                    {
                        offset++;
                    }
                    if (packet.TemporalLayerIndexPresent || packet.KeyIndexPresent)
                    {
                        offset++;
                    }
                }

                // At least one payload byte must follow the descriptor. Example: a 4-byte
                // descriptor needs a buffer of at least 5 bytes.
                if (offset + 1 > packetBuffer.Length)
                {
                    Log.Error("VP8 packet payload must be at least 1 byte.");
                    return null;
                }

                // Goes through the Payload setter, writing the payload back over the same position
                // in the same buffer.
                packet.Payload = packetBuffer.Subset(offset);

                return packet;
            }
            catch (Exception e)
            {
                Log.Error("Malformed VP8 packet.", e);
            }
            return null;
        }
        #endregion

        #region Fields

        /// <summary>
        /// Only ResizeBuffer takes buffers from this pool, and only when a pooled buffer cannot
        /// grow in place.
        /// </summary>
        private static IDataBufferPool _DataBufferPool = DataBufferPool.GetTracer(typeof(Packet));

        #endregion
    }
}
