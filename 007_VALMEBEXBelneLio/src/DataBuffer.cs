using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Represents data as a raw byte array.
    /// </summary>
    public class DataBuffer
    {
        /// <summary>
        /// A shared pool used only by Copy(true). Buffers from Allocate and Wrap never come from
        /// it.
        /// </summary>
        private static readonly IDataBufferPool _DataBufferPool = VALMEBEX.BelneLio.DataBufferPool.GetTracer(typeof(DataBuffer));

        /// <summary>
        /// Gets an empty DataBuffer instance.
        /// </summary>
        public static DataBuffer Empty
        {
            get
            {
                // Each read allocates a new zero-length buffer. Instances are never shared, so a
                // reference comparison against Empty never matches; check Length instead.
                return Allocate(0);
            }
        }

        internal long EncryptionRoc { get; set; }

        /// <summary>
        /// Gets the data inside this buffer.
        /// </summary>
        protected byte[] InnerData { get; set; }

        /// <summary>
        /// Gets or sets a flag indicating whether the buffer is little-endian.
        /// </summary>
        public bool LittleEndian { get; set; }

        /// <summary>
        /// Gets a value indicating whether this DataBuffer instance is a subset of another DataBuffer instance.
        /// </summary>
        public virtual bool IsSubset
        {
            // A base buffer views an array directly. Only subclasses can report being a subset of
            // another buffer.
            get { return false; }
        }

        /// <summary>
        /// Gets a value indicating whether this DataBuffer instance is pooled.
        /// </summary>
        public virtual bool IsPooled
        {
            // A base buffer is never pooled. This makes Keep and Free no-ops, lets CanResize
            // always succeed, and lets Resize replace the array when it must grow past it.
            get { return false; }
        }

        /// <summary>
        /// Gets the data inside this buffer.
        /// </summary>
        public virtual byte[] Data
        {
            get
            {
                // A null array marks an invalidated buffer, for instance one from FromJson whose
                // JSON had no "data" key. Every member that goes through Data throws from then on.
                if (InnerData == null)
                {
                    throw new Exception("This data buffer has been invalidated.");
                }

                // This is the whole underlying array. The buffer's own bytes are only Data[Index
                // .. Index + Length), so indexing Data directly must add Index.
                return InnerData;
            }
        }

        /// <summary>
        /// Gets the index at which data begins inside the data buffer.
        /// </summary>
        public int Index { get; protected internal set; }

        /// <summary>
        /// Gets the length of the data inside the buffer.
        /// </summary>
        public int Length { get; protected internal set; }

        /// <summary>
        /// Allocates new data.
        /// </summary>
        /// <param name="count">The byte length of the allocated data.</param>
        public static DataBuffer Allocate(int count)
        {
            // Big-endian unless stated otherwise.
            return Allocate(count, false);
        }

        /// <summary>
        /// Allocates new data.
        /// </summary>
        /// <param name="count">The byte length of the allocated data.</param>
        /// <param name="littleEndian">Whether to interpret the data as little or big-endian.</param>
        public static DataBuffer Allocate(int count, bool littleEndian)
        {
            // The new array is zero-filled and exactly count bytes long. That gives Index 0,
            // Length count, and no spare room before or after for Prepend or Append to use without
            // copying.
            return Wrap(new byte[count], littleEndian);
        }

        /// <summary>
        /// Wraps existing data.
        /// </summary>
        /// <param name="data">The byte array to wrap.</param>
        public static DataBuffer Wrap(byte[] data)
        {
            // A length of -1 means "to the end of the array", so the whole array is viewed.
            return Wrap(data, 0, -1, false);
        }

        /// <summary>
        /// Wraps existing data.
        /// </summary>
        /// <param name="data">The byte array to wrap.</param>
        /// <param name="littleEndian">Whether to interpret the data as little or big-endian.</param>
        public static DataBuffer Wrap(byte[] data, bool littleEndian)
        {
            return Wrap(data, 0, -1, littleEndian);
        }

        /// <summary>
        /// Wraps existing data.
        /// </summary>
        /// <param name="data">The byte array to wrap.</param>
        /// <param name="index">The index in the byte array from which data begins.</param>
        public static DataBuffer Wrap(byte[] data, int index)
        {
            // The view runs from index to the end of the array.
            return Wrap(data, index, -1, false);
        }

        /// <summary>
        /// Wraps existing data.
        /// </summary>
        /// <param name="data">The byte array to wrap.</param>
        /// <param name="index">The index in the byte array from which data begins.</param>
        /// <param name="littleEndian">Whether to interpret the data as little or big-endian.</param>
        public static DataBuffer Wrap(byte[] data, int index, bool littleEndian)
        {
            return Wrap(data, index, -1, littleEndian);
        }

        /// <summary>
        /// Wraps existing data.
        /// </summary>
        /// <param name="data">The byte array to wrap.</param>
        /// <param name="index">The index in the byte array from which data begins.</param>
        /// <param name="length">The length of the byte array from the index.</param>
        public static DataBuffer Wrap(byte[] data, int index, int length)
        {
            return Wrap(data, index, length, false);
        }

        /// <summary>
        /// Wraps existing data.
        /// </summary>
        /// <param name="data">The byte array to wrap.</param>
        /// <param name="index">The index in the byte array from which data begins.</param>
        /// <param name="length">The length of the byte array from the index.</param>
        /// <param name="littleEndian">Whether to interpret the data as little or big-endian.</param>
        public static DataBuffer Wrap(byte[] data, int index, int length, bool littleEndian)
        {
            // Null data returns null instead of throwing, so results from Wrap, FromBytes and
            // FromHexString must be checked.
            if (data == null)
            {
                return null;
            }

            // A negative index also returns null, not an exception.
            if (index < 0)
            {
                return null;
            }

            // Any negative length, not just -1, takes the rest of the array. A 10-byte array
            // wrapped at index 3 gets Length 7.
            if (length < 0)
            {
                length = data.Length - index;
            }

            // Nothing else is checked. An index past the array end, or index + length beyond it,
            // is kept as given and only fails when those bytes are read or written.
            return new DataBuffer(data, index, length, littleEndian);
        }

        /// <summary>
        /// Used only by FromJson, which fills the fields afterwards. Until a "data" key arrives,
        /// InnerData is null and Data throws.
        /// </summary>
        private DataBuffer()
        {
        }

        internal DataBuffer(byte[] data, int index, int length, bool littleEndian)
        {
            // The array is shared, not copied. Changes made through this buffer and through the
            // caller's array are seen by both.
            InnerData = data;
            Index = index;
            Length = length;
            LittleEndian = littleEndian;
        }

        /// <summary>
        /// Keeps the pooled data buffer so that it can be accessed longer than guaranteed.
        /// </summary>
        /// <remarks>
        /// Only one callee is guaranteed access to pooled data buffers for an uninterrupted period of time (e.g. between
        /// method calls). Attempting to call the same method again, passing in the same data buffer, for instance, is not
        /// guaranteed to work unless the Keep() method has been called on that data buffer.
        /// </remarks>
        /// <returns>The same data buffer instance, in case data needs to be tracked.</returns>
        public virtual DataBuffer Keep()
        {
            // A no-op for unpooled buffers, which stay valid for as long as they are referenced.
            // Pooled subclasses override it.
            return this;
        }

        /// <summary>
        /// Attempts to keep the pooled data buffer so that it can be accessed longer than guaranteed.
        /// </summary>
        /// <returns>True if the data buffer kept without exception, false otherwise.</returns>
        public bool TryKeep()
        {
            try
            {
                // Any exception from Keep, whatever its type, becomes a false result. Callers
                // can't tell why it failed.
                Keep();
                return true;
            }
            catch
            {
                // do nothing
            }
            return false;
        }

        /// <summary>
        /// Frees the pooled data buffer (or any subsets of it) and thus the underlying pooled array, such that it can be
        /// leased to the pool again.
        /// </summary>
        /// <returns>The same data buffer instance, in case data needs to be tracked.</returns>
        public virtual DataBuffer Free()
        {
            // A no-op for unpooled buffers. The array is reclaimed by the garbage collector once
            // nothing references it.
            return this;
        }

        /// <summary>
        /// Tests two data buffers for equality in value.
        /// </summary>
        /// <param name="buffer1">The first buffer to test.</param>
        /// <param name="buffer2">The second buffer to test.</param>
        /// <returns>True if the data buffers are equal, false otherwise.</returns>
        public static bool AreEqual(DataBuffer buffer1, DataBuffer buffer2)
        {
            // Null arguments throw. Only the viewed bytes count, so two buffers at different Index
            // values, or in different arrays, are equal when those bytes match.
            if (buffer1.Length != buffer2.Length)
            {
                return false;
            }

            // Stops at the first differing byte, so the time taken depends on where the buffers
            // differ. SequenceEqualsConstantTime is the constant-time comparison.
            for (int bufferIndex = 0; bufferIndex < buffer1.Length; bufferIndex++)
            {
                if (buffer1.Read8(bufferIndex) != buffer2.Read8(bufferIndex))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resizes the data buffer.
        /// </summary>
        /// <param name="newLength">The new length.</param>
        public virtual void Resize(int newLength)
        {
            // Grows or shrinks at the end of the view. The bytes before the end keep their
            // offsets.
            Resize(newLength, Length);
        }

        /// <summary>
        /// Resizes the data buffer.
        /// </summary>
        /// <param name="newLength">The new length.</param>
        /// <param name="offset">The offset at which to resize.</param>
        public virtual void Resize(int newLength, int offset)
        {
            // Any added bytes are not zeroed. They hold whatever the array already had at those
            // positions.
            Resize(newLength, offset, false);
        }

        /// <summary>
        /// Resizes the data buffer to a new length placed after the given room at the start of the underlying
        /// array (so a header can later be prepended without copying), keeping tailPadding bytes free after it.
        /// </summary>
        /// <param name="newLength">The new length.</param>
        /// <param name="headerPadding">The free bytes to keep before the data.</param>
        /// <param name="tailPadding">The free bytes to keep after the data.</param>
        public void Resize(int newLength, int headerPadding, int tailPadding = 0)
        {
            // Padding is counted from the start of the array, not from Index. With a 100-byte
            // array, 12 bytes of header, 60 of length and 16 of tail need 88 bytes and fit. A call
            // with two ints binds to Resize(newLength, offset), because C# prefers the overload
            // that needs no default argument, so tailPadding must be passed to reach this one.
            if (headerPadding < 0 || tailPadding < 0 || newLength < 0 || headerPadding + newLength + tailPadding > Data.Length)
            {
                throw new Exception(string.Format("Cannot fit length '{0}' with header padding '{1}' and tail padding '{2}' in '{3}' bytes.", newLength, headerPadding, tailPadding, Data.Length));
            }
            // Only min(Length, newLength) bytes move. When growing, the new trailing bytes are not
            // zeroed, and tailPadding is only checked against the array size, never written.
            if (Index != headerPadding)
            {
                BitAssistant.Copy(Data, Index, Data, headerPadding, Math.Min(Length, newLength));
            }
            Index = headerPadding;
            Length = newLength;
        }

        /// <summary>
        /// Checks whether the buffer can be resized without any additional data loaning or underlying data copying.
        /// </summary>
        /// <param name="newLength">The new length.</param>
        /// <param name="offset">The offset at which to truncate.</param>
        public bool CanResize(int newLength, int offset)
        {
            // An unpooled buffer can always grow, because Resize may allocate a larger array for
            // it.
            if (!IsPooled)
            {
                return true;
            }

            // Shrinking, or keeping the same length, never needs more room.
            if (newLength - Length <= 0)
            {
                return true;
            }

            if (offset >= Index)
            {
                // Growth must fit after the current Index. With a 20-byte array and Index 4,
                // newLength 15 gives 19 and passes, while 16 gives 20 and fails.
                if (Index + newLength >= Data.Length)
                {
                    return false;
                }
            }
            else if (offset < 0)
            {
                if (Index + newLength > Data.Length)
                {
                    return false;
                }
            }
            else
            {
                // Here the room is measured from offset bytes before Index. With Index 6, offset
                // 2, newLength 15 and a 20-byte array, 19 passes.
                if (Index - offset + newLength >= Data.Length)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resizes the data buffer.
        /// </summary>
        /// <param name="newLength">The new length.</param>
        /// <param name="offset">The offset at which to resize.</param>
        /// <param name="setZero">Whether to set the data to zero in the resize range.</param>
        public virtual void Resize(int newLength, int offset, bool setZero)
        {
            // An offset of -1 means the end of the view, so Resize(n, -1, z) grows or cuts at the
            // tail.
            if (offset == -1)
            {
                offset = Length;
            }

            // Any other negative offset is rejected. Valid offsets are relative to Index, not to
            // the array.
            if (offset < 0)
            {
                throw new Exception(string.Format("Offset '{0}' is invalid.", offset));
            }

            // A positive difference inserts that many bytes at offset. A negative one removes that
            // many bytes starting at offset. setZero only matters when growing.
            int lengthDiff = newLength - Length;
            if (lengthDiff < 0)
            {
                // truncation of data
                lengthDiff = -lengthDiff;
                // The removed range [offset, offset + lengthDiff) must lie inside the view.
                if (offset + lengthDiff > Length)
                {
                    throw new Exception(string.Format("Truncating at offset '{0}' for length '{1}' would exceed data buffer length '{2}'.", offset, lengthDiff, Length));
                }
                else if (offset == 0)
                {
                    // Cutting at the front just moves Index forward. The dropped bytes stay in the
                    // array but fall outside the view, and later room before Index can reuse them.
                    Index += lengthDiff;
                }
                else if (offset + lengthDiff != Length)
                {
                    // When the removal reaches the end, no copy is needed and only Length shrinks.
                    // Otherwise the tail moves left over the gap. With Length 10, newLength 7 and
                    // offset 2, bytes 2 to 4 are dropped and bytes 5 to 9 move to 2 to 6.
                    BitAssistant.Copy(Data, Index + offset + lengthDiff, Data, Index + offset, Length - offset - lengthDiff);
                }
            }
            else if (lengthDiff > 0)
            {
                // expansion of data
                if (offset > Length)
                {
                    // Inserting is allowed up to offset == Length, which is appending. Any offset
                    // beyond that throws.
                    throw new Exception(string.Format("Offset '{0}' exceeds data buffer length '{1}'.", offset, Length));
                }
                else if (offset == 0 && lengthDiff <= Index)
                {
                    // Growing at the front into room before Index moves no bytes; Index just steps
                    // back. With Index 8, inserting 5 bytes at offset 0 gives Index 3.
                    Index -= lengthDiff;
                    if (setZero)
                    {
                        // The reclaimed header bytes may hold old data, so they are cleared only
                        // on request.
                        BitAssistant.Set(Data, Index, lengthDiff, 0);
                    }
                }
                else if (offset == Length && Index + Length + lengthDiff < Data.Length)
                {
                    // Growing at the tail when the array has room after the view moves nothing.
                    // The test is strict, so growth that ends exactly at the array end falls to
                    // the last branch, which copies zero bytes in that case and gives the same
                    // result.
                    if (setZero)
                    {
                        BitAssistant.Set(Data, Index + Length, lengthDiff, 0);
                    }
                }
                else if (newLength > Data.Length)
                {
                    // A pooled array can't be swapped for a larger one. CanResize reports this
                    // case ahead of time.
                    if (IsPooled)
                    {
                        throw new Exception("Cannot expand the underlying byte array of a pooled data buffer.");
                    }

                    // copying of data required
                    byte[] tempData = new byte[newLength];
                    // Bytes before offset go to the start of the new array, and the rest go after
                    // a gap of lengthDiff. New arrays are zero-filled, so the gap is already zero
                    // and setZero needs no action here.
                    BitAssistant.Copy(Data, Index, tempData, 0, offset);
                    BitAssistant.Copy(Data, Index + offset, tempData, offset + lengthDiff, Length - offset);
                    // The buffer no longer shares storage with the array it wrapped or with
                    // subsets taken earlier. Writes made from now on don't reach them.
                    InnerData = tempData;
                    Index = 0;
                }
                else if (Index + newLength > Data.Length)
                {
                    // moving of data within current buffer
                    int newIndex = Data.Length - newLength;
                    // The data slides back so it ends at the last byte of the array. Example: with
                    // a 20-byte array, Index 8, Length 10, and 4 bytes inserted at offset 4,
                    // newIndex is 6. Array bytes 8 to 11 go to 6 to 9, bytes 12 to 17 go to 14 to
                    // 19, and the gap is 10 to 13.
                    BitAssistant.Copy(Data, Index, Data, newIndex, offset);
                    BitAssistant.Copy(Data, Index + offset, Data, newIndex + offset + lengthDiff, Length - offset);
                    Index = newIndex;
                    if (setZero)
                    {
                        // The gap still holds bytes that were there before the move, so it is
                        // cleared only on request.
                        BitAssistant.Set(Data, Index + offset, lengthDiff, 0);
                    }
                }
                else
                {
                    // copying of data within current buffer
                    BitAssistant.Copy(Data, Index + offset, Data, Index + offset + lengthDiff, Length - offset);
                    // The tail moved right by lengthDiff within the same array. The gap at offset
                    // keeps a copy of the old tail bytes unless it is zeroed here.
                    if (setZero)
                    {
                        BitAssistant.Set(Data, Index + offset, lengthDiff, 0);
                    }
                }
            }

            // Length is set last, so every branch above works with the old Length.
            Length = newLength;
        }

        /// <summary>
        /// Writes a buffer to a data buffer at the optional offset.
        /// </summary>
        /// <param name="buffer">The buffer to write.</param>
        public void Write(DataBuffer buffer)
        {
            Write(buffer, 0);
        }

        /// <summary>
        /// Writes a buffer to a data buffer at the optional offset.
        /// </summary>
        /// <param name="buffer">The buffer to write.</param>
        /// <param name="offset">The offset to write the data at.</param>
        public void Write(DataBuffer buffer, int offset)
        {
            // Unlike WriteBytes, this does not check Length. offset + buffer.Length must stay
            // within the view, and offset is relative to Index.
            BitAssistant.Copy(buffer.Data, buffer.Index, Data, Index + offset, buffer.Length);
        }

        /// <summary>
        /// Writes a buffer to a data buffer at the optional offset.
        /// </summary>
        /// <param name="buffer">The buffer to write.</param>
        /// <param name="offset">The offset to write the data at.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        public void Write(DataBuffer buffer, int offset, out int offsetPlus)
        {
            // offsetPlus lets writes be chained. Writing a 3-byte buffer at offset 4 gives 7.
            offsetPlus = offset + buffer.Length;
            Write(buffer, offset);
        }

        /// <summary>
        /// Writes a byte array to a data buffer at the optional offset.
        /// </summary>
        /// <param name="bytes">The byte array to write.</param>
        public void WriteBytes(byte[] bytes)
        {
            // A null array throws here on bytes.Length.
            WriteBytes(bytes, 0, bytes.Length, 0);
        }

        /// <summary>
        /// Writes a byte array to a data buffer at the optional offset.
        /// </summary>
        /// <param name="bytes">The byte array to write.</param>
        /// <param name="offset">The offset to write the data at.</param>
        public void WriteBytes(byte[] bytes, int offset)
        {
            WriteBytes(bytes, 0, bytes.Length, offset);
        }

        /// <summary>
        /// Writes a byte array to a data buffer at the optional offset.
        /// </summary>
        /// <param name="bytes">The byte array to write.</param>
        /// <param name="bytesIndex">The byte array index to start reading from.</param>
        /// <param name="offset">The offset to write the data at.</param>
        public void WriteBytes(byte[] bytes, int bytesIndex, int offset)
        {
            // Takes everything from bytesIndex on. A 10-byte array starting at index 4 writes 6
            // bytes.
            WriteBytes(bytes, bytesIndex, bytes.Length - bytesIndex, offset);
        }

        /// <summary>
        /// Writes a byte array to a data buffer at the optional offset.
        /// </summary>
        /// <param name="bytes">The byte array to write.</param>
        /// <param name="bytesIndex">The byte array index to start reading from.</param>
        /// <param name="bytesLength">The byte array length to read.</param>
        /// <param name="offset">The offset to write the data at.</param>
        public void WriteBytes(byte[] bytes, int bytesIndex, int bytesLength, int offset)
        {
            // The bound is the view, not the array. With Length 10, writing 3 bytes at offset 8
            // throws even if the array has room after the view.
            if (offset + bytesLength > Length)
            {
                throw new Exception("Would write out of the allowed bounds for this data buffer.");
            }
            BitAssistant.Copy(bytes, bytesIndex, Data, Index + offset, bytesLength);
        }

        /// <summary>
        /// Writes a byte array to a data buffer at the optional offset.
        /// </summary>
        /// <param name="bytes">The byte array to write.</param>
        /// <param name="bytesIndex">The byte array index to start reading from.</param>
        /// <param name="bytesLength">The byte array length to read.</param>
        /// <param name="offset">The offset to write the data at.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        public void WriteBytes(byte[] bytes, int bytesIndex, int bytesLength, int offset, out int offsetPlus)
        {
            // Computed from the arguments before the write, so it advances by bytesLength.
            offsetPlus = offset + bytesLength;
            WriteBytes(bytes, bytesIndex, bytesLength, offset);
        }

        /// <summary>
        /// Copy the data buffer.
        /// </summary>
        public DataBuffer Copy()
        {
            return Copy(false);
        }

        /// <summary>
        /// Copy the data buffer.
        /// </summary>
        /// <param name="usePool">Whether to use the shared pool when copying.</param>
        public DataBuffer Copy(bool usePool)
        {
            DataBuffer result;
            if (usePool)
            {
                // Copy(true) takes a buffer from the shared pool instead of allocating a new
                // array.
                result = _DataBufferPool.Take(Length);
            }
            else
            {
                result = Allocate(Length, LittleEndian);
            }
            // Either way the bytes are copied, so the copy shares no storage with this buffer,
            // unlike Clone and Subset.
            result.Write(this);
            return result;
        }

        /// <summary>
        /// Clone the data buffer using the same endianness.
        /// </summary>
        public DataBuffer Clone()
        {
            return Clone(LittleEndian);
        }

        /// <summary>
        /// Clone the data buffer.
        /// </summary>
        /// <param name="littleEndian">Whether to interpret the data as little or big-endian.</param>
        public DataBuffer Clone(bool littleEndian)
        {
            // Shares the array, so writes through the clone show in this buffer and the reverse.
            // Only LittleEndian can differ between the two.
            DataBuffer clone = Subset(0);
            clone.LittleEndian = littleEndian;
            return clone;
        }

        /// <summary>
        /// Selects a subset of the data buffer.
        /// </summary>
        /// <returns>The data buffer subset.</returns>
        public virtual DataBuffer Subset(int offset)
        {
            // Subset(4) on a 10-byte view gives its last 6 bytes.
            return Subset(offset, Length - offset);
        }

        /// <summary>
        /// Selects a subset of the data buffer.
        /// </summary>
        /// <param name="offset">The offset at which the subset of the data buffer begins.</param>
        /// <param name="length">The length of the subset from the offset.</param>
        /// <returns>The data buffer subset.</returns>
        public virtual DataBuffer Subset(int offset, int length)
        {
            // Out of range gives null, not an exception. Subset(4, 7) on Length 10 is null because
            // 11 exceeds 10.
            if (offset + length > Length || length < 0)
            {
                return null;
            }

            // A pooled buffer hands out a subset type tied to this buffer. A plain buffer gets a
            // new view on the same array. Either way, the offset is relative to Index.
            if (IsPooled)
            {
                return new DataBufferSubset(this, Index + offset, length);
            }
            else
            {
                return new DataBuffer(Data, Index + offset, length, LittleEndian);
            }
        }

        /// <summary>
        /// Sets the entire value at the specified offset.
        /// </summary>
        /// <param name="value">The value to set.</param>
        public void Set(byte value)
        {
            Set(value, 0, Length);
        }

        /// <summary>
        /// Sets the entire value at the specified offset.
        /// </summary>
        /// <param name="value">The value to set.</param>
        /// <param name="offset">The offset at which to start setting the value.</param>
        public void Set(byte value, int offset)
        {
            // Fills from offset to the end of the view, so Set(0, 4) on Length 10 clears 6 bytes.
            BitAssistant.Set(Data, Index + offset, Length - offset, value);
        }

        /// <summary>
        /// Sets a range of values at the specified offset.
        /// </summary>
        /// <param name="value">The value to set.</param>
        /// <param name="offset">The offset at which to start setting the value.</param>
        /// <param name="length">The length to which to set the value.</param>
        public void Set(byte value, int offset, int length)
        {
            BitAssistant.Set(Data, Index + offset, length, value);
        }

        /// <summary>
        /// Appends another buffer at the end of the buffer, resizing if necessary.
        /// </summary>
        /// <param name="buffer">The buffer to append.</param>
        /// <returns>This buffer.</returns>
        public virtual DataBuffer Append(DataBuffer buffer)
        {
            // A null or empty buffer leaves this one unchanged, and this buffer is still returned.
            if (buffer != null && buffer.Length > 0)
            {
                int newLength = Length + buffer.Length;
                // Also false when the sum overflows int, which leaves the buffer unchanged.
                if (newLength > Length)
                {
                    int offset = Length;
                    // Resize may move the data or replace the array. The write therefore goes by
                    // offset, and subsets taken earlier may no longer share storage with this
                    // buffer.
                    Resize(newLength);
                    Write(buffer, offset);
                    offset += buffer.Length;
                }
            }

            return this;
        }

        /// <summary>
        /// Appends each buffer in the array at the end of this buffer, resizing if necessary.
        /// </summary>
        /// <param name="buffers">The buffers to append.</param>
        /// <returns>This buffer.</returns>
        public virtual DataBuffer Append(DataBuffer[] buffers)
        {
            if (buffers != null && buffers.Length > 0)
            {
                int newLength = Length;
                foreach (var buffer in buffers)
                {
                    // A null element throws here, before any change is made.
                    newLength += buffer.Length;
                }

                if (newLength > Length)
                {
                    int offset = Length;
                    // Resized once for the total, then each buffer is written in order. Appending
                    // [a(2 bytes), b(3 bytes)] to Length 5 places a at 5 to 6 and b at 7 to 9.
                    Resize(newLength);
                    foreach (var buffer in buffers)
                    {
                        Write(buffer, offset);
                        offset += buffer.Length;
                    }
                }
            }

            return this;
        }

        /// <summary>
        /// Prepends another buffer at the beginning of the buffer, resizing if necessary.
        /// </summary>
        /// <param name="buffer">The buffer to prepend.</param>
        /// <returns>This buffer.</returns>
        public virtual DataBuffer Prepend(DataBuffer buffer)
        {
            int newLength = buffer.Length;
            // A null buffer throws on Length. With enough room before Index, the data stays put
            // and only Index and Length change. Prepending 4 bytes at Index 10 gives Index 6.
            if (newLength <= Index)
            {
                Index -= newLength;
                Length += newLength;
            }
            else
            {
                // Otherwise Resize inserts the room at offset 0, which may move the data or
                // replace the array.
                Resize(Length + newLength, 0);
            }

            int offset = 0;
            // The new bytes always go at offset 0 of the widened view.
            Write(buffer, offset);
            offset += buffer.Length;

            return this;
        }

        /// <summary>
        /// Prepends each buffer in the array at the beginning of this buffer, resizing if necessary.
        /// </summary>
        /// <param name="buffers">The buffers to prepend.</param>
        public virtual void Prepend(DataBuffer[] buffers)
        {
            if (buffers != null && buffers.Length > 0)
            {
                int newLength = 0;
                foreach (var buffer in buffers)
                {
                    newLength += buffer.Length;
                }

                // Same as the single-buffer case, using the summed length. Nulls in the array
                // throw while summing, before anything changes.
                if (newLength <= Index)
                {
                    Index -= newLength;
                    Length += newLength;
                }
                else
                {
                    Resize(Length + newLength, 0);
                }

                int offset = 0;
                foreach (var buffer in buffers)
                {
                    // Buffers land in array order, the first at offset 0. Prepending [a(2 bytes),
                    // b(3 bytes)] puts a at 0 to 1 and b at 2 to 4, ahead of the old data.
                    Write(buffer, offset);
                    offset += buffer.Length;
                }
            }
        }

        /// <summary>
        /// Coverts the data buffer to a byte array.
        /// </summary>
        /// <returns>The byte array.</returns>
        public byte[] ToArray()
        {
            return ToBytes();
        }

        /// <summary>
        /// Coverts the data buffer to a byte array.
        /// </summary>
        /// <returns>The byte array.</returns>
        public byte[] ToBytes()
        {
            byte[] bytes = new byte[Length];
            // A fresh array of exactly Length bytes. Later changes to the buffer don't reach it,
            // and the reverse.
            BitAssistant.Copy(Data, Index, bytes, 0, Length);
            return bytes;
        }

        /// <summary>
        /// Converts a byte array to a data buffer.
        /// </summary>
        /// <param name="bytes">The byte array to convert.</param>
        public static DataBuffer FromBytes(byte[] bytes)
        {
            // Wraps without copying. Null gives null.
            return Wrap(bytes);
        }

        /// <summary>
        /// Converts a byte array to a data buffer.
        /// </summary>
        /// <param name="bytes">The byte array to convert.</param>
        /// <param name="littleEndian">Whether to interpret the data as little or big-endian.</param>
        public static DataBuffer FromBytes(byte[] bytes, bool littleEndian)
        {
            return Wrap(bytes, littleEndian);
        }

        /// <summary>
        /// Converts the data buffer to a hex string.
        /// </summary>
        /// <returns>The hex string.</returns>
        public string ToHexString()
        {
            return BitAssistant.GetHexString(Data, Index, Length);
        }

        /// <summary>
        /// Converts a hex string to a data buffer.
        /// </summary>
        /// <param name="hexString">The hex string to convert.</param>
        /// <returns>The data buffer.</returns>
        public static DataBuffer FromHexString(string hexString)
        {
            byte[] bytes = BitAssistant.GetHexBytes(hexString);
            return Wrap(bytes);
        }

        /// <summary>
        /// Converts a hex string to a data buffer.
        /// </summary>
        /// <param name="hexString">The hex string to convert.</param>
        /// <param name="littleEndian">Whether to interpret the data as little or big-endian.</param>
        /// <returns>The data buffer.</returns>
        public static DataBuffer FromHexString(string hexString, bool littleEndian)
        {
            byte[] bytes = BitAssistant.GetHexBytes(hexString);
            return Wrap(bytes, littleEndian);
        }

        /// <summary>
        /// Checks if the data of this buffer exactly matches the data of another buffer.
        /// </summary>
        /// <param name="buffer">The buffer to check.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool SequenceEquals(DataBuffer buffer)
        {
            // Reads Length bytes from both buffers and never compares the other buffer's Length.
            // Equal lengths are up to the caller.
            return BitAssistant.SequencesAreEqual(Data, Index, buffer.Data, buffer.Index, Length);
        }

        /// <summary>
        /// Checks if the data of this buffer match the data of another buffer in constant time.
        /// </summary>
        /// <param name="buffer">The buffer to check.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool SequenceEqualsConstantTime(DataBuffer buffer)
        {
            // Like SequenceEquals, compares this buffer's Length bytes and ignores the other
            // buffer's Length.
            return BitAssistant.SequencesAreEqualConstantTime(Data, Index, buffer.Data, buffer.Index, Length);
        }

        /// <summary>
        /// Writes a 1-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is modified.
        /// </summary>
        /// <param name="value">The unsigned 1-bit integer to write.</param>
        /// <param name="byteIndex">The offset added in addition to the exact index.</param>
        /// <param name="bitIndex">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write1(bool value, int byteIndex, int bitIndex)
        {
            // Positions are Index + byteIndex, so every write is relative to the view. The bool
            // only reports whether Binary returned a result.
            return Binary.ToBytes1(value, bitIndex, Data, Index + byteIndex) != null;
        }

        /// <summary>
        /// Writes a 2-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is modified.
        /// </summary>
        /// <param name="value">The unsigned 2-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write2(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes2(value, bitOffset, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 3-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is modified.
        /// </summary>
        /// <param name="value">The unsigned 3-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write3(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes3(value, bitOffset, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 4-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is modified.
        /// </summary>
        /// <param name="value">The unsigned 4-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write4(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes4(value, bitOffset, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 5-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 5-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write5(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes5(value, bitOffset, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 6-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 6-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write6(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes6(value, bitOffset, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 7-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 7-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write7(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes7(value, bitOffset, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes an 8-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is modified.
        /// </summary>
        /// <param name="value">The unsigned 8-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write8(int value, int offset)
        {
            // One byte at Index + offset. Byte order does not apply.
            return Binary.ToBytes8(value, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes an 8-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is modified.
        /// </summary>
        /// <param name="value">The unsigned 8-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write8(int value, int offset, out int offsetPlus)
        {
            // Advances by one byte: a write at offset 5 gives offsetPlus 6.
            offsetPlus = offset + 1;
            return Write8(value, offset);
        }

        /// <summary>
        /// Writes a 9-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 9-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write9(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes9(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 10-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 10-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write10(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes10(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 11-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 11-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write11(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes11(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 12-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 12-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write12(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes12(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 13-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 13-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write13(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes13(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 14-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 14-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write14(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes14(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 15-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 15-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        public bool Write15(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes15(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 16-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are modified.
        /// </summary>
        /// <param name="value">The unsigned 16-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write16(int value, int offset)
        {
            // Byte order follows LittleEndian. In the default big-endian order, 0x1234 at offset 0
            // puts 0x12 first.
            return Binary.ToBytes16(value, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 16-bit signed integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are modified.
        /// </summary>
        /// <param name="value">The signed 16-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write16Signed(int value, int offset)
        {
            if (value > 32767)
            {
                value -= 65535;
            }
            return Write16(value, offset);
        }

        /// <summary>
        /// Writes a 16-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only two bytes are modified.
        /// </summary>
        /// <param name="value">The unsigned 16-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write16(int value, int offset, out int offsetPlus)
        {
            // Advances by two bytes: a write at offset 6 gives offsetPlus 8.
            offsetPlus = offset + 2;
            return Write16(value, offset);
        }

        /// <summary>
        /// Writes a 17-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 17-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        public bool Write17(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes17(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 18-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 18-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        public bool Write18(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes18(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 19-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 19-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        public bool Write19(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes19(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 20-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 20-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        public bool Write20(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes20(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 21-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 21-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        public bool Write21(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes21(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 22-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 22-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        public bool Write22(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes22(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 23-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly modified.
        /// </summary>
        /// <param name="value">The unsigned 23-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        public bool Write23(int value, int offset, int bitOffset)
        {
            return Binary.ToBytes23(value, bitOffset, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 24-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only three bytes are modified.
        /// </summary>
        /// <param name="value">The unsigned 24-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write24(int value, int offset)
        {
            return Binary.ToBytes24(value, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 24-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only three bytes are modified.
        /// </summary>
        /// <param name="value">The unsigned 24-bit integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write24(int value, int offset, out int offsetPlus)
        {
            // Advances by three bytes: a write at offset 2 gives offsetPlus 5.
            offsetPlus = offset + 3;
            return Write24(value, offset);
        }

        /// <summary>
        /// Writes a 32-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only four bytes are modified.
        /// </summary>
        /// <param name="value">The 32-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write32(long value, int offset)
        {
            // Takes a long, so the whole unsigned 32-bit range up to 4294967295 fits.
            return Binary.ToBytes32(value, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 32-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only four bytes are modified.
        /// </summary>
        /// <param name="value">The 32-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write32(long value, int offset, out int offsetPlus)
        {
            // Advances by four bytes: a write at offset 8 gives offsetPlus 12.
            offsetPlus = offset + 4;
            return Write32(value, offset);
        }

        /// <summary>
        /// Writes a 40-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only five bytes are modified.
        /// </summary>
        /// <param name="value">The 40-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write40(long value, int offset)
        {
            return Binary.ToBytes40(value, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 40-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only five bytes are modified.
        /// </summary>
        /// <param name="value">The 40-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write40(long value, int offset, out int offsetPlus)
        {
            // Advances by five bytes.
            offsetPlus = offset + 5;
            return Write40(value, offset);
        }

        /// <summary>
        /// Writes a 48-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only six bytes are modified.
        /// </summary>
        /// <param name="value">The 48-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write48(long value, int offset)
        {
            return Binary.ToBytes48(value, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 48-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only six bytes are modified.
        /// </summary>
        /// <param name="value">The 48-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write48(long value, int offset, out int offsetPlus)
        {
            // Advances by six bytes.
            offsetPlus = offset + 6;
            return Write48(value, offset);
        }

        /// <summary>
        /// Writes a 56-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only seven bytes are modified.
        /// </summary>
        /// <param name="value">The 56-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write56(long value, int offset)
        {
            return Binary.ToBytes56(value, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 56-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only seven bytes are modified.
        /// </summary>
        /// <param name="value">The 56-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write56(long value, int offset, out int offsetPlus)
        {
            // Advances by seven bytes.
            offsetPlus = offset + 7;
            return Write56(value, offset);
        }

        /// <summary>
        /// Writes a 64-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only eight bytes are modified.
        /// </summary>
        /// <param name="value">The 64-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write64(long value, int offset)
        {
            return Binary.ToBytes64(value, LittleEndian, Data, Index + offset) != null;
        }

        /// <summary>
        /// Writes a 64-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only eight bytes are modified.
        /// </summary>
        /// <param name="value">The 64-bit unsigned integer to write.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Write64(long value, int offset, out int offsetPlus)
        {
            // Advances by eight bytes: a write at offset 8 gives offsetPlus 16.
            offsetPlus = offset + 8;
            return Write64(value, offset);
        }

        /// <summary>
        /// Reads a 1-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 1-bit integer that has been read.</returns>
        public bool Read1(int offset, int bitOffset)
        {
            // Positions are relative to Index, and bit positions count from the most significant
            // bit of the byte.
            return Binary.FromBytes1(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 2-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 2-bit integer that has been read.</returns>
        public int Read2(int offset, int bitOffset)
        {
            return Binary.FromBytes2(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 2-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 2-bit integer that has been read.</returns>
        public int Read2Signed(int offset, int bitOffset)
        {
            int value = Read2(offset, bitOffset);
            // Two's complement: raw 2 and 3 become -2 and -1, while 0 and 1 stay as they are.
            if (value > 1)
            {
                value -= 4;
            }
            return value;
        }

        /// <summary>
        /// Reads a 3-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 3-bit integer that has been read.</returns>
        public int Read3(int offset, int bitOffset)
        {
            return Binary.FromBytes3(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 3-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 3-bit integer that has been read.</returns>
        public int Read3Signed(int offset, int bitOffset)
        {
            int value = Read3(offset, bitOffset);
            // Raw 4 to 7 become -4 to -1. For example, 5 reads as -3.
            if (value > 3)
            {
                value -= 8;
            }
            return value;
        }

        /// <summary>
        /// Reads a 4-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 4-bit integer that has been read.</returns>
        public int Read4(int offset, int bitOffset)
        {
            return Binary.FromBytes4(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 4-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 4-bit integer that has been read.</returns>
        public int Read4Signed(int offset, int bitOffset)
        {
            int value = Read4(offset, bitOffset);
            // Raw 8 to 15 become -8 to -1. For example, 12 reads as -4.
            if (value > 7)
            {
                value -= 16;
            }
            return value;
        }

        /// <summary>
        /// Reads a 5-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 5-bit integer that has been read.</returns>
        public int Read5(int offset, int bitOffset)
        {
            return Binary.FromBytes5(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 5-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 5-bit integer that has been read.</returns>
        public int Read5Signed(int offset, int bitOffset)
        {
            int value = Read5(offset, bitOffset);
            // Raw 16 to 31 become -16 to -1. For example, 31 reads as -1.
            if (value > 15)
            {
                value -= 32;
            }
            return value;
        }

        /// <summary>
        /// Reads a 6-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 6-bit integer that has been read.</returns>
        public int Read6(int offset, int bitOffset)
        {
            return Binary.FromBytes6(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 6-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 6-bit integer that has been read.</returns>
        public int Read6Signed(int offset, int bitOffset)
        {
            int value = Read6(offset, bitOffset);
            // Raw 32 to 63 become -32 to -1. For example, 40 reads as -24.
            if (value > 31)
            {
                value -= 64;
            }
            return value;
        }

        /// <summary>
        /// Reads a 7-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 7-bit integer that has been read.</returns>
        public int Read7(int offset, int bitOffset)
        {
            return Binary.FromBytes7(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 7-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 7-bit integer that has been read.</returns>
        public int Read7Signed(int offset, int bitOffset)
        {
            int value = Read7(offset, bitOffset);
            // Raw 64 to 127 become -64 to -1. For example, 100 reads as -28.
            if (value > 63)
            {
                value -= 128;
            }
            return value;
        }

        /// <summary>
        /// Reads an 8-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The unsigned 8-bit integer that has been read.</returns>
        public int Read8(int offset)
        {
            return Binary.FromBytes8(Data, Index + offset);
        }

        /// <summary>
        /// Reads an 8-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The signed 8-bit integer that has been read.</returns>
        public int Read8Signed(int offset)
        {
            int value = Read8(offset);
            // Raw 128 to 255 become -128 to -1. For example, 200 reads as -56.
            if (value > 127)
            {
                value -= 256;
            }
            return value;
        }

        /// <summary>
        /// Reads an 8-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The unsigned 8-bit integer that has been read.</returns>
        public int Read8(int offset, out int offsetPlus)
        {
            // Advances by one byte whatever value is read.
            offsetPlus = offset + 1;
            return Read8(offset);
        }

        /// <summary>
        /// Reads an 8-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The signed 8-bit integer that has been read.</returns>
        public int Read8Signed(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 1;
            return Read8Signed(offset);
        }

        /// <summary>
        /// Reads a 9-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 9-bit integer that has been read.</returns>
        public int Read9(int offset, int bitOffset)
        {
            return Binary.FromBytes9(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 9-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 9-bit integer that has been read.</returns>
        public int Read9Signed(int offset, int bitOffset)
        {
            int value = Read9(offset, bitOffset);
            // Raw 256 to 511 become -256 to -1. For example, 300 reads as -212.
            if (value > 255)
            {
                value -= 512;
            }
            return value;
        }

        /// <summary>
        /// Reads a 10-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 10-bit integer that has been read.</returns>
        public int Read10(int offset, int bitOffset)
        {
            return Binary.FromBytes10(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 10-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 10-bit integer that has been read.</returns>
        public int Read10Signed(int offset, int bitOffset)
        {
            int value = Read10(offset, bitOffset);
            // Raw 512 to 1023 become -512 to -1. For example, 1023 reads as -1.
            if (value > 511)
            {
                value -= 1024;
            }
            return value;
        }

        /// <summary>
        /// Reads a 11-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 11-bit integer that has been read.</returns>
        public int Read11(int offset, int bitOffset)
        {
            return Binary.FromBytes11(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 11-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 11-bit integer that has been read.</returns>
        public int Read11Signed(int offset, int bitOffset)
        {
            int value = Read11(offset, bitOffset);
            // Raw 1024 to 2047 become -1024 to -1. For example, 1500 reads as -548.
            if (value > 1023)
            {
                value -= 2048;
            }
            return value;
        }

        /// <summary>
        /// Reads a 12-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 12-bit integer that has been read.</returns>
        public int Read12(int offset, int bitOffset)
        {
            return Binary.FromBytes12(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 12-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 12-bit integer that has been read.</returns>
        public int Read12Signed(int offset, int bitOffset)
        {
            int value = Read12(offset, bitOffset);
            // Raw 2048 to 4095 become -2048 to -1. For example, 4000 reads as -96.
            if (value > 2047)
            {
                value -= 4096;
            }
            return value;
        }

        /// <summary>
        /// Reads a 13-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 13-bit integer that has been read.</returns>
        public int Read13(int offset, int bitOffset)
        {
            return Binary.FromBytes13(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 13-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 13-bit integer that has been read.</returns>
        public int Read13Signed(int offset, int bitOffset)
        {
            int value = Read13(offset, bitOffset);
            // Raw 4096 to 8191 become -4096 to -1. For example, 8191 reads as -1.
            if (value > 4095)
            {
                value -= 8192;
            }
            return value;
        }

        /// <summary>
        /// Reads a 14-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 14-bit integer that has been read.</returns>
        public int Read14(int offset, int bitOffset)
        {
            return Binary.FromBytes14(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 14-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 14-bit integer that has been read.</returns>
        public int Read14Signed(int offset, int bitOffset)
        {
            int value = Read14(offset, bitOffset);
            // Raw 8192 to 16383 become -8192 to -1. For example, 10000 reads as -6384.
            if (value > 8191)
            {
                value -= 16384;
            }
            return value;
        }

        /// <summary>
        /// Reads a 15-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 15-bit integer that has been read.</returns>
        public int Read15(int offset, int bitOffset)
        {
            return Binary.FromBytes15(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 15-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 15-bit integer that has been read.</returns>
        public int Read15Signed(int offset, int bitOffset)
        {
            int value = Read15(offset, bitOffset);
            // Raw 16384 to 32767 become -16384 to -1. For example, 20000 reads as -12768.
            if (value > 16383)
            {
                value -= 32768;
            }
            return value;
        }

        /// <summary>
        /// Reads a 16-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The unsigned 16-bit integer that has been read.</returns>
        public int Read16(int offset)
        {
            // Byte order follows LittleEndian. Big-endian bytes 0x12 0x34 read as 0x1234.
            return Binary.FromBytes16(Data, Index + offset, LittleEndian);
        }

        /// <summary>
        /// Reads a 16-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The signed 16-bit integer that has been read.</returns>
        public int Read16Signed(int offset)
        {
            int value = Read16(offset);
            // Raw 32768 to 65535 become -32768 to -1. For example, 65535 reads as -1 and 32768 as
            // -32768.
            if (value > 32767)
            {
                value -= 65536;
            }
            return value;
        }

        /// <summary>
        /// Reads a 16-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The unsigned 16-bit integer that has been read.</returns>
        public int Read16(int offset, out int offsetPlus)
        {
            // Advances by two bytes: a read at offset 6 gives offsetPlus 8.
            offsetPlus = offset + 2;
            return Read16(offset);
        }

        /// <summary>
        /// Reads a 16-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The signed 16-bit integer that has been read.</returns>
        public int Read16Signed(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 2;
            return Read16Signed(offset);
        }

        /// <summary>
        /// Reads a 17-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 17-bit integer that has been read.</returns>
        public int Read17(int offset, int bitOffset)
        {
            return Binary.FromBytes17(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 17-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 17-bit integer that has been read.</returns>
        public int Read17Signed(int offset, int bitOffset)
        {
            int value = Read17(offset, bitOffset);
            // Raw 65536 to 131071 become -65536 to -1. For example, 131071 reads as -1.
            if (value > 65535)
            {
                value -= 131072;
            }
            return value;
        }

        /// <summary>
        /// Reads a 18-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 18-bit integer that has been read.</returns>
        public int Read18(int offset, int bitOffset)
        {
            return Binary.FromBytes18(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 18-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 18-bit integer that has been read.</returns>
        public int Read18Signed(int offset, int bitOffset)
        {
            int value = Read18(offset, bitOffset);
            // Raw 131072 to 262143 become -131072 to -1.
            if (value > 131071)
            {
                value -= 262144;
            }
            return value;
        }

        /// <summary>
        /// Reads a 19-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 19-bit integer that has been read.</returns>
        public int Read19(int offset, int bitOffset)
        {
            return Binary.FromBytes19(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 19-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 19-bit integer that has been read.</returns>
        public int Read19Signed(int offset, int bitOffset)
        {
            int value = Read19(offset, bitOffset);
            // Raw 262144 to 524287 become -262144 to -1.
            if (value > 262143)
            {
                value -= 524288;
            }
            return value;
        }

        /// <summary>
        /// Reads a 20-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 20-bit integer that has been read.</returns>
        public int Read20(int offset, int bitOffset)
        {
            return Binary.FromBytes20(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 20-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 20-bit integer that has been read.</returns>
        public int Read20Signed(int offset, int bitOffset)
        {
            int value = Read20(offset, bitOffset);
            // Raw 524288 to 1048575 become -524288 to -1.
            if (value > 524287)
            {
                value -= 1048576;
            }
            return value;
        }

        /// <summary>
        /// Reads a 21-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 21-bit integer that has been read.</returns>
        public int Read21(int offset, int bitOffset)
        {
            return Binary.FromBytes21(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 21-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 21-bit integer that has been read.</returns>
        public int Read21Signed(int offset, int bitOffset)
        {
            int value = Read21(offset, bitOffset);
            // Raw 1048576 to 2097151 become -1048576 to -1.
            if (value > 1048575)
            {
                value -= 2097152;
            }
            return value;
        }

        /// <summary>
        /// Reads a 22-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 22-bit integer that has been read.</returns>
        public int Read22(int offset, int bitOffset)
        {
            return Binary.FromBytes22(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 22-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 22-bit integer that has been read.</returns>
        public int Read22Signed(int offset, int bitOffset)
        {
            int value = Read22(offset, bitOffset);
            // Raw 2097152 to 4194303 become -2097152 to -1.
            if (value > 2097151)
            {
                value -= 4194304;
            }
            return value;
        }

        /// <summary>
        /// Reads a 23-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The unsigned 23-bit integer that has been read.</returns>
        public int Read23(int offset, int bitOffset)
        {
            return Binary.FromBytes23(Data, Index + offset, bitOffset);
        }

        /// <summary>
        /// Reads a 23-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <returns>The signed 23-bit integer that has been read.</returns>
        public int Read23Signed(int offset, int bitOffset)
        {
            int value = Read23(offset, bitOffset);
            // Raw 4194304 to 8388607 become -4194304 to -1.
            if (value > 4194303)
            {
                value -= 8388608;
            }
            return value;
        }

        /// <summary>
        /// Reads a 24-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The unsigned 24-bit integer that has been read.</returns>
        public int Read24(int offset)
        {
            return Binary.FromBytes24(Data, Index + offset, LittleEndian);
        }

        /// <summary>
        /// Reads a 24-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The signed 24-bit integer that has been read.</returns>
        public int Read24Signed(int offset)
        {
            int value = Read24(offset);
            // Raw 8388608 to 16777215 become -8388608 to -1. For example, 16777215 reads as -1.
            if (value > 8388607)
            {
                value -= 16777216;
            }
            return value;
        }

        /// <summary>
        /// Reads a 24-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The unsigned 24-bit integer that has been read.</returns>
        public int Read24(int offset, out int offsetPlus)
        {
            // Advances by three bytes: a read at offset 3 gives offsetPlus 6.
            offsetPlus = offset + 3;
            return Read24(offset);
        }

        /// <summary>
        /// Reads a 24-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The signed 24-bit integer that has been read.</returns>
        public int Read24Signed(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 3;
            return Read24Signed(offset);
        }

        /// <summary>
        /// Reads a 32-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The unsigned 32-bit integer that has been read.</returns>
        public long Read32(int offset)
        {
            // Returned as a long, so values above 2147483647 stay positive instead of wrapping.
            return Binary.FromBytes32(Data, Index + offset, LittleEndian);
        }

        /// <summary>
        /// Reads a 32-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The signed 32-bit integer that has been read.</returns>
        public long Read32Signed(int offset)
        {
            long value = Read32(offset);
            // Raw values above 2147483647 get 2^32 subtracted. For example, 4294967295 reads as -1
            // and 2147483648 as -2147483648.
            if (value > 2147483647)
            {
                value -= 4294967296;
            }
            return value;
        }

        /// <summary>
        /// Reads a 32-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The unsigned 32-bit integer that has been read.</returns>
        public long Read32(int offset, out int offsetPlus)
        {
            // Advances by four bytes: a read at offset 4 gives offsetPlus 8.
            offsetPlus = offset + 4;
            return Read32(offset);
        }

        /// <summary>
        /// Reads a 32-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The signed 32-bit integer that has been read.</returns>
        public long Read32Signed(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 4;
            return Read32Signed(offset);
        }

        /// <summary>
        /// Reads a 40-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only five bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The unsigned 40-bit integer that has been read.</returns>
        public long Read40(int offset)
        {
            return Binary.FromBytes40(Data, Index + offset, LittleEndian);
        }

        /// <summary>
        /// Reads a 40-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only five bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The signed 40-bit integer that has been read.</returns>
        public long Read40Signed(int offset)
        {
            long value = Read40(offset);
            // Raw values with the 40th bit set get 2^40 subtracted. For example, 1099511627775
            // reads as -1.
            if (value > 549755813887)
            {
                value -= 1099511627776;
            }
            return value;
        }

        /// <summary>
        /// Reads a 40-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only five bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The unsigned 40-bit integer that has been read.</returns>
        public long Read40(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 5;
            return Read40(offset);
        }

        /// <summary>
        /// Reads a 40-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only five bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The signed 40-bit integer that has been read.</returns>
        public long Read40Signed(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 5;
            return Read40Signed(offset);
        }

        /// <summary>
        /// Reads a 48-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only six bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The unsigned 48-bit integer that has been read.</returns>
        public long Read48(int offset)
        {
            return Binary.FromBytes48(Data, Index + offset, LittleEndian);
        }

        /// <summary>
        /// Reads a 48-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only six bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The signed 48-bit integer that has been read.</returns>
        public long Read48Signed(int offset)
        {
            long value = Read48(offset);
            // Raw values with the 48th bit set get 2^48 subtracted. For example, 281474976710655
            // reads as -1.
            if (value > 140737488355327)
            {
                value -= 281474976710656;
            }
            return value;
        }

        /// <summary>
        /// Reads a 48-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only six bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The unsigned 48-bit integer that has been read.</returns>
        public long Read48(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 6;
            return Read48(offset);
        }

        /// <summary>
        /// Reads a 48-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only six bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The signed 48-bit integer that has been read.</returns>
        public long Read48Signed(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 6;
            return Read48Signed(offset);
        }

        /// <summary>
        /// Reads a 56-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only seven bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The unsigned 56-bit integer that has been read.</returns>
        public long Read56(int offset)
        {
            return Binary.FromBytes56(Data, Index + offset, LittleEndian);
        }

        /// <summary>
        /// Reads a 56-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only seven bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The signed 56-bit integer that has been read.</returns>
        public long Read56Signed(int offset)
        {
            long value = Read56(offset);
            // Raw values with the 56th bit set get 2^56 subtracted. For example, 72057594037927935
            // reads as -1.
            if (value > 36028797018963967)
            {
                value -= 72057594037927936;
            }
            return value;
        }

        /// <summary>
        /// Reads a 56-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only seven bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The unsigned 56-bit integer that has been read.</returns>
        public long Read56(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 7;
            return Read56(offset);
        }

        /// <summary>
        /// Reads a 56-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only seven bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The signed 56-bit integer that has been read.</returns>
        public long Read56Signed(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 7;
            return Read56Signed(offset);
        }

        /// <summary>
        /// Reads a 64-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only eight bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The unsigned 64-bit integer that has been read.</returns>
        public long Read64(int offset)
        {
            return Binary.FromBytes64(Data, Index + offset, LittleEndian);
        }

        /// <summary>
        /// Reads a 64-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only eight bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The signed 64-bit integer that has been read.</returns>
        public long Read64Signed(int offset)
        {
            // A long already holds all 64 bits in two's complement, so no adjustment is made and
            // the result is the same as Read64.
            return Read64(offset);
        }

        /// <summary>
        /// Reads a 64-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only eight bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The unsigned 64-bit integer that has been read.</returns>
        public long Read64(int offset, out int offsetPlus)
        {
            // Advances by eight bytes: a read at offset 0 gives offsetPlus 8.
            offsetPlus = offset + 8;
            return Read64(offset);
        }

        /// <summary>
        /// Reads a 64-bit signed integer from the byte array at an exact index plus the given offset.
        /// Only eight bytes are read.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="offsetPlus">The offset plus length as output.</param>
        /// <returns>The signed 64-bit integer that has been read.</returns>
        public long Read64Signed(int offset, out int offsetPlus)
        {
            offsetPlus = offset + 8;
            return Read64Signed(offset);
        }

        /// <summary>
        /// Reads an utf-8 encoded string from the byte array at an exact index plus the given offset.
        /// Reads until the end of the data buffer.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>The string that has been read.</returns>
        public string ReadUtf8String(int offset)
        {
            // Decodes from offset to the end of the view. With Length 10 and offset 4, 6 bytes are
            // decoded. Encoding.UTF8 replaces invalid sequences instead of throwing.
            return System.Text.Encoding.UTF8.GetString(Data, Index + offset, Length - offset);
        }

        /// <summary>
        /// Reads an utf-8 encoded string from the byte array at an exact index plus the given offset.
        /// Reads the specified length.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="length">The length to read.</param>
        /// <returns>The string that has been read.</returns>
        public string ReadUtf8String(int offset, int length)
        {
            // The length is not checked against the view. Only the array bounds are enforced, by
            // GetString.
            return System.Text.Encoding.UTF8.GetString(Data, Index + offset, length);
        }

        /// <summary>
        /// Tries to read a 1-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 1-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead1(int offset, int bitOffset, out bool value)
        {
            return Binary.TryFromBytes1(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 2-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 2-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead2(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes2(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 3-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 3-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead3(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes3(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 4-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 4-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead4(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes4(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 5-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 5-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead5(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes5(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 6-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 6-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead6(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes6(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 7-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 7-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead7(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes7(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read an 8-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="value">The unsigned 8-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead8(int offset, out int value)
        {
            return Binary.TryFromBytes8(Data, Index + offset, out value);
        }

        /// <summary>
        /// Tries to read a 9-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 9-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead9(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes9(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 10-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 10-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead10(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes10(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 11-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 11-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead11(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes11(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 12-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 12-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead12(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes12(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 13-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 13-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead13(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes13(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 14-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 14-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead14(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes14(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 15-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 15-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead15(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes15(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 16-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only two bytes are read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="value">The unsigned 16-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead16(int offset, out int value)
        {
            // Byte order follows LittleEndian here as it does in Read16.
            return Binary.TryFromBytes16(Data, Index + offset, LittleEndian, out value);
        }

        /// <summary>
        /// Tries to read a 17-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 17-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead17(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes17(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 18-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 18-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead18(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes18(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 19-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 19-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead19(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes19(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 20-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 20-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead20(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes20(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 21-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 21-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead21(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes21(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 22-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 22-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead22(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes22(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 23-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are possibly read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="bitOffset">The number of bits to offset the bits within the byte (MSB).</param>
        /// <param name="value">The unsigned 23-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead23(int offset, int bitOffset, out int value)
        {
            return Binary.TryFromBytes23(Data, Index + offset, bitOffset, out value);
        }

        /// <summary>
        /// Tries to read a 24-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only three bytes are read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="value">The unsigned 24-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead24(int offset, out int value)
        {
            return Binary.TryFromBytes24(Data, Index + offset, LittleEndian, out value);
        }

        /// <summary>
        /// Tries to read a 32-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only four bytes are read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="value">The unsigned 32-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead32(int offset, out long value)
        {
            return Binary.TryFromBytes32(Data, Index + offset, LittleEndian, out value);
        }

        /// <summary>
        /// Tries to read a 40-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only five bytes are read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="value">The unsigned 40-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead40(int offset, out long value)
        {
            return Binary.TryFromBytes40(Data, Index + offset, LittleEndian, out value);
        }

        /// <summary>
        /// Tries to read a 48-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only six bytes are read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="value">The unsigned 48-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead48(int offset, out long value)
        {
            return Binary.TryFromBytes48(Data, Index + offset, LittleEndian, out value);
        }

        /// <summary>
        /// Tries to read a 56-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only seven bytes are read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="value">The unsigned 56-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead56(int offset, out long value)
        {
            return Binary.TryFromBytes56(Data, Index + offset, LittleEndian, out value);
        }

        /// <summary>
        /// Tries to read a 64-bit unsigned integer from the byte array at an exact index plus the given offset.
        /// Only eight bytes are read.
        /// If unsuccessful, false is returned.
        /// </summary>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <param name="value">The unsigned 64-bit integer that has been read.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool TryRead64(int offset, out long value)
        {
            return Binary.TryFromBytes64(Data, Index + offset, LittleEndian, out value);
        }

        /// <summary>
        /// Logically ANDs an 8-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is modified.
        /// </summary>
        /// <param name="value">The unsigned 8-bit integer to And.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool And(int value, int offset)
        {
            // A read-modify-write of one byte, done as two separate steps. 0xF0 AND 0x3C stores
            // 0x30.
            return Write8(Read8(offset) & value, offset);
        }

        /// <summary>
        /// Logically ORs an 8-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is modified.
        /// </summary>
        /// <param name="value">The unsigned 8-bit integer to Or.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Or(int value, int offset)
        {
            // 0xF0 OR 0x0F stores 0xFF. Bits already set stay set.
            return Write8(Read8(offset) | value, offset);
        }

        /// <summary>
        /// Logically XORs an 8-bit unsigned integer to the byte array at an exact index plus the given offset.
        /// Only the byte at the computed index is modified.
        /// </summary>
        /// <param name="value">The unsigned 8-bit integer to Xor.</param>
        /// <param name="offset">The offset added in addition to the exact index.</param>
        /// <returns>True if successful, false otherwise.</returns>
        public bool Xor(int value, int offset)
        {
            // 0xFF XOR 0x0F stores 0xF0. Applying the same value twice restores the original byte.
            return Write8(Read8(offset) ^ value, offset);
        }

        /// <summary>
        /// Converts the data buffer to a JSON string.
        /// </summary>
        /// <returns>The JSON string.</returns>
        public string ToJson()
        {
            return ToJson(this);
        }

        /// <summary>
        /// Converts a data buffer to a JSON string.
        /// </summary>
        /// <param name="dataBuffer">The buffer to convert.</param>
        public static string ToJson(DataBuffer dataBuffer)
        {
            return JsonSerializer.SerializeObject<DataBuffer>(dataBuffer, delegate(DataBuffer obj, Dictionary<string, string> jsonObject)
            {
                // Only the viewed bytes are serialized. A view at Index 5 with Length 3 in a
                // 10-byte array writes 3 bytes of data.
                byte[] bytes = dataBuffer.ToArray();
                jsonObject["data"] = Base64.Encode(bytes);

                // always zeros, get ready for deserlialization
                jsonObject["index"] = JsonSerializer.SerializeInteger(0);
                // Index is written as 0 and length as the number of bytes copied. FromJson
                // therefore rebuilds a buffer that starts at 0 in an array of exactly that size.
                jsonObject["length"] = JsonSerializer.SerializeInteger(bytes.Length);

                // Endianness is kept, so reads after FromJson decode the same way as before.
                jsonObject["littleEndian"] = JsonSerializer.SerializeBoolean(dataBuffer.LittleEndian);
            });
        }

        /// <summary>
        /// Converts a JSON string to a data buffer.
        /// </summary>
        /// <param name="dataBufferJson">The JSON string.</param>
        /// <returns>The data buffer.</returns>
        public static DataBuffer FromJson(string dataBufferJson)
        {
            return JsonSerializer.DeserializeObject<DataBuffer>(dataBufferJson, new Function0<DataBuffer>(delegate() {
                // The private constructor leaves the array null and Index and Length at 0 until
                // the matching keys arrive. JSON without a "data" key gives a buffer whose Data
                // throws.
                return new DataBuffer();
            }), delegate(DataBuffer dataBuffer, string name, string valueJson)
            {
                // Keys may come in any order, since each one sets a single field. Unknown keys are
                // ignored. Nothing checks that index and length fit the decoded array.
                switch (name)
                {
                    case "data":
                        {
                            dataBuffer.InnerData = Base64.Decode(valueJson);
                            break;
                        }
                    case "index":
                        {
                            dataBuffer.Index = JsonSerializer.DeserializeInteger(valueJson).Value;
                            break;
                        }
                    case "length":
                        {
                            dataBuffer.Length = JsonSerializer.DeserializeInteger(valueJson).Value;
                            break;
                        }
                    case "littleEndian":
                        {
                            dataBuffer.LittleEndian = JsonSerializer.DeserializeBoolean(valueJson).Value;
                            break;
                        }
                }
            });
        }

        /// <summary>
        /// Converts data buffers to a JSON string.
        /// </summary>
        /// <param name="dataBuffers">The buffers to convert.</param>
        /// <returns>The JSON string.</returns>
        public static string ToJsonArray(DataBuffer[] dataBuffers)
        {
            // Each element goes through ToJson, so each one is written with index 0 and its own
            // view length.
            return JsonSerializer.SerializeObjectArray<DataBuffer>(dataBuffers, ToJson);
        }

        /// <summary>
        /// Converts a JSON string to data buffers.
        /// </summary>
        /// <param name="dataBuffersJson">The JSON string.</param>
        /// <returns>The array of data buffers.</returns>
        public static DataBuffer[] FromJsonArray(string dataBuffersJson)
        {
            // The null-conditional passes a null result through instead of throwing on ToArray.
            return JsonSerializer.DeserializeObjectArray<DataBuffer>(dataBuffersJson, FromJson)?.ToArray();
        }
    }
}
