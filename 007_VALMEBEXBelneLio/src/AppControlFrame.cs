namespace VALMEBEX.BelneLio {
  /// <summary>
  /// An APP RTCP control frame.
  /// </summary>
  public class AppControlFrame : MediaControlFrame {
    /// <summary>
    /// Gets the registered payload type.
    /// </summary>
    public static int RegisteredPayloadType {
      get {
        // Payload type 204 identifies an APP packet.
        return 204;
      }
    }

    /// <summary>
    /// Gets the fixed payload header length.
    /// </summary>
    public static int FixedPayloadHeaderLength {
      get {
        // Eight bytes: the synchronization source at buffer bytes 4-7 and the four-byte name at
        // bytes 8-11. Application data follows them.
        return 8;
      }
    }

    /// <summary>
    /// Gets or sets the sub type.
    /// </summary>
    public int SubType {
      get {
        // The sub type occupies the low five bits of the first byte.
        return Byte1Last5Bits;
      }
      set {
        Byte1Last5Bits = value;
      }
    }

    /// <summary>
    /// Gets or sets the synchronization source.
    /// </summary>
    public long SynchronizationSource {
      get {
        return DataBuffer.Read32(4);
      }
      set {
        DataBuffer.Write32(value, 4);
      }
    }

    /// <summary>
    /// Gets or sets the name.
    /// </summary>
    public string Name {
      get {
        // Always decodes all four name bytes, including any zero padding.
        return Ascii.Decode(DataBuffer.Subset(8, 4).ToArray());
      }
      set {
        // write zeros
        DataBuffer.Write32(0, 8);
        // overwrite with name bytes
        if (value != null) {
          var nameBytes = Ascii.Encode(value);
          // Longer names are cut to four bytes, so "abcdef" stores "abcd". "ab" stores 'a', 'b'
          // and two zero bytes.
          var nameBuffer = DataBuffer.Wrap(nameBytes, 0, MathAssistant.Min(nameBytes.Length, 4));
          DataBuffer.Write(nameBuffer, 8);
        }
      }
    }

    /// <summary>
    /// Gets the data payload offset.
    /// </summary>
    public int DataPayloadOffset {
      get {
        return FixedHeaderLength + FixedPayloadHeaderLength;
      }
    }

    /// <summary>
    /// Gets the data length.
    /// </summary>
    public int DataLength {
      get {
        return Data.Length;
      }
    }

    /// <summary>
    /// Gets or sets the data.
    /// </summary>
    public DataBuffer Data {
      get {
        // Data spans the rest of the payload after the eight-byte fixed payload header.
        return DataBuffer.Subset(DataPayloadOffset, Payload.Length - FixedPayloadHeaderLength);
      }
      private set {
        DataBuffer.Write(value, DataPayloadOffset);
      }
    }

    /// <summary>
    /// Creates a new APP control frame.
    /// </summary>
    public AppControlFrame()
      : this(DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FixedPayloadHeaderLength)) {
      PayloadLengthWithPadding = FixedPayloadHeaderLength;
    }

    /// <summary>
    /// Creates a new APP control frame.
    /// </summary>
    /// <param name="buffer">A data buffer containing the APP control frame.</param>
    public AppControlFrame(DataBuffer buffer)
      : base(buffer) {
      // Overwrites whatever payload type the supplied buffer held.
      PayloadType = RegisteredPayloadType;
    }

    /// <summary>
    /// Creates a new APP control frame.
    /// </summary>
    /// <param name="subType">The sub type.</param>
    /// <param name="synchronizationSource">The synchronization source.</param>
    /// <param name="name">The name.</param>
    /// <param name="data">The data.</param>
    public AppControlFrame(int subType, long synchronizationSource, string name, DataBuffer data)
      : this(DataBuffer.Allocate(MediaControlFrame.FixedHeaderLength + FixedPayloadHeaderLength + data.Length)) {
      // Fields are written into the preallocated buffer before the payload length is set.
      Byte1Last5Bits = subType;
      SynchronizationSource = synchronizationSource;
      Name = name;
      Data = data;
      // Example: 12 bytes of data gives a payload length of 20.
      PayloadLengthWithPadding = FixedPayloadHeaderLength + data.Length;
    }
  }
}
