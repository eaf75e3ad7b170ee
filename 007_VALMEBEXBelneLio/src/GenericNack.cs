using System;

namespace VALMEBEX.BelneLio {
	/// <summary>
	/// Represents a generic NACK.
	/// </summary>
	/// <remarks>
	/// The GenericNack is a fixed sized data structure that is serialized into a byte array.
	///
	/// @toc_entry group="RTP Control Frames" caption="The GenericNack" alt="GenericNack"
	///
	///\rtp\-5\-headerext_hide
	///
	/// @image html doc-generic-nack.svg
	/// @image latex doc-generic-nack.pdf
	///
	/// \li PacketId (16 bits) - \copydoc PacketId
	/// \li BitmaskOfLostPackets (16 bits) - \copydoc BitmaskOfLostPackets
	///
	/// @toc
	/// - @subpage pagePacketizationExtensions
	///   - @subpage pageGenericNack
	/// - @subpage pageRtcpFeedbacks
	///   - @subpage pageGenericNackFeedbackMessageType
	/// - @subpage pageRtcpInterpretations
	///   - @subpage pageGenericNackInterpretation
	/// @toc_end
	/// </remarks>
	public class GenericNack {
		/// <summary>
		/// The fixed length of the payload of a GenericNack in bytes.
		/// </summary>
		public static int FixedPayloadLength {
			get { return 4; }
		}

		/// <summary>
		/// The underlying data as a managed pointer.
		/// </summary>
		public DataBuffer DataBuffer { get; private set; }

		/// <summary>
		/// The packet ID.
		/// </summary>
		public int PacketId {
			get { return DataBuffer.Read16(0); }
			set { DataBuffer.Write16(value, 0); }
		}

		/// <summary>
		/// The bitmask of lost packets.
		/// </summary>
		public int BitmaskOfLostPackets {
			// PacketId occupies bytes 0-1 and the mask bytes 2-3, so setting the mask overwrites
			// all sixteen lost flags at once.
			get { return DataBuffer.Read16(2); }
			set { DataBuffer.Write16(value, 2); }
		}

		/// <summary>
		/// The sixteen flags are the bits of BitmaskOfLostPackets. +1 to +8 live in byte 3 and +9
		/// to +16 in byte 2, with the bit argument counting down from 7 to 0 as the offset grows.
		/// </summary>
		private bool LostPacketIdPlus1 {
			get { return this.DataBuffer.Read1(3, 7); }
			set { this.DataBuffer.Write1(value, 3, 7); }
		}

		private bool LostPacketIdPlus2 {
			get { return this.DataBuffer.Read1(3, 6); }
			set { this.DataBuffer.Write1(value, 3, 6); }
		}

		private bool LostPacketIdPlus3 {
			get { return this.DataBuffer.Read1(3, 5); }
			set { this.DataBuffer.Write1(value, 3, 5); }
		}

		private bool LostPacketIdPlus4 {
			get { return this.DataBuffer.Read1(3, 4); }
			set { this.DataBuffer.Write1(value, 3, 4); }
		}

		private bool LostPacketIdPlus5 {
			get { return this.DataBuffer.Read1(3, 3); }
			set { this.DataBuffer.Write1(value, 3, 3); }
		}

		private bool LostPacketIdPlus6 {
			get { return this.DataBuffer.Read1(3, 2); }
			set { this.DataBuffer.Write1(value, 3, 2); }
		}

		private bool LostPacketIdPlus7 {
			get { return this.DataBuffer.Read1(3, 1); }
			set { this.DataBuffer.Write1(value, 3, 1); }
		}

		private bool LostPacketIdPlus8 {
			get { return this.DataBuffer.Read1(3, 0); }
			set { this.DataBuffer.Write1(value, 3, 0); }
		}

		private bool LostPacketIdPlus9 {
			get { return this.DataBuffer.Read1(2, 7); }
			set { this.DataBuffer.Write1(value, 2, 7); }
		}

		private bool LostPacketIdPlus10 {
			get { return this.DataBuffer.Read1(2, 6); }
			set { this.DataBuffer.Write1(value, 2, 6); }
		}

		private bool LostPacketIdPlus11 {
			get { return this.DataBuffer.Read1(2, 5); }
			set { this.DataBuffer.Write1(value, 2, 5); }
		}

		private bool LostPacketIdPlus12 {
			get { return this.DataBuffer.Read1(2, 4); }
			set { this.DataBuffer.Write1(value, 2, 4); }
		}

		private bool LostPacketIdPlus13 {
			get { return this.DataBuffer.Read1(2, 3); }
			set { this.DataBuffer.Write1(value, 2, 3); }
		}

		private bool LostPacketIdPlus14 {
			get { return this.DataBuffer.Read1(2, 2); }
			set { this.DataBuffer.Write1(value, 2, 2); }
		}

		private bool LostPacketIdPlus15 {
			get { return this.DataBuffer.Read1(2, 1); }
			set { this.DataBuffer.Write1(value, 2, 1); }
		}

		private bool LostPacketIdPlus16 {
			get { return this.DataBuffer.Read1(2, 0); }
			set { this.DataBuffer.Write1(value, 2, 0); }
		}

		/// <summary>
		/// @copydoc Nack::LostPacketIdPlusLength
		/// </summary>
		public int LostPacketIdPlusLength {
			// Matches the 16 bits of BitmaskOfLostPackets.
			get { return 16; }
		}

		/// <summary>
		/// @copydoc Nack::GetLostPacketIdPlus
		/// </summary>
		/// <param name="value">A LPID plus value.</param>
		/// <exception cref="System.Exception">When `value` is out of range.</exception>
		/// <returns>TRUE if lost.</returns>
		public bool GetLostPacketIdPlus(int value) {
			// Offsets run from 1 to 16. PacketId itself has no bit, so 0 is rejected here.
			switch (value) {
				case 1:
					return LostPacketIdPlus1;
				case 2:
					return LostPacketIdPlus2;
				case 3:
					return LostPacketIdPlus3;
				case 4:
					return LostPacketIdPlus4;
				case 5:
					return LostPacketIdPlus5;
				case 6:
					return LostPacketIdPlus6;
				case 7:
					return LostPacketIdPlus7;
				case 8:
					return LostPacketIdPlus8;
				case 9:
					return LostPacketIdPlus9;
				case 10:
					return LostPacketIdPlus10;
				case 11:
					return LostPacketIdPlus11;
				case 12:
					return LostPacketIdPlus12;
				case 13:
					return LostPacketIdPlus13;
				case 14:
					return LostPacketIdPlus14;
				case 15:
					return LostPacketIdPlus15;
				case 16:
					return LostPacketIdPlus16;
				default:
					throw new Exception("Value must be in the range 1-16.");
			}
		}

		/// <summary>
		/// @copydoc Nack::SetLostPacketIdPlus
		/// </summary>
		/// <param name="value">A LPID plus value.</param>
		/// <param name="lost">A value indicating whether the packet is lost.</param>
		/// <exception cref="System.Exception">When `value` is out of range.</exception>
		public void SetLostPacketIdPlus(int value, bool lost) {
			switch (value) {
				case 1:
					LostPacketIdPlus1 = lost;
					break;
				case 2:
					LostPacketIdPlus2 = lost;
					break;
				case 3:
					LostPacketIdPlus3 = lost;
					break;
				case 4:
					LostPacketIdPlus4 = lost;
					break;
				case 5:
					LostPacketIdPlus5 = lost;
					break;
				case 6:
					LostPacketIdPlus6 = lost;
					break;
				case 7:
					LostPacketIdPlus7 = lost;
					break;
				case 8:
					LostPacketIdPlus8 = lost;
					break;
				case 9:
					LostPacketIdPlus9 = lost;
					break;
				case 10:
					LostPacketIdPlus10 = lost;
					break;
				case 11:
					LostPacketIdPlus11 = lost;
					break;
				case 12:
					LostPacketIdPlus12 = lost;
					break;
				case 13:
					LostPacketIdPlus13 = lost;
					break;
				case 14:
					LostPacketIdPlus14 = lost;
					break;
				case 15:
					LostPacketIdPlus15 = lost;
					break;
				case 16:
					LostPacketIdPlus16 = lost;
					break;
				default:
					throw new Exception("Value must be in the range 1-16.");
			}
		}

		/// <summary>
		/// Handled value for PID.
		/// </summary>
		public bool PacketIdHandled { get; set; }

		/// <summary>
		/// Handled value for LPID+1.
		/// </summary>
		public bool LostPacketIdPlus1Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+2.
		/// </summary>
		public bool LostPacketIdPlus2Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+3.
		/// </summary>
		public bool LostPacketIdPlus3Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+4.
		/// </summary>
		public bool LostPacketIdPlus4Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+5.
		/// </summary>
		public bool LostPacketIdPlus5Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+6.
		/// </summary>
		public bool LostPacketIdPlus6Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+7.
		/// </summary>
		public bool LostPacketIdPlus7Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+8.
		/// </summary>
		public bool LostPacketIdPlus8Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+9.
		/// </summary>
		public bool LostPacketIdPlus9Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+10.
		/// </summary>
		public bool LostPacketIdPlus10Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+11.
		/// </summary>
		public bool LostPacketIdPlus11Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+12.
		/// </summary>
		public bool LostPacketIdPlus12Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+13.
		/// </summary>
		public bool LostPacketIdPlus13Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+14.
		/// </summary>
		public bool LostPacketIdPlus14Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+15.
		/// </summary>
		public bool LostPacketIdPlus15Handled { get; set; }

		/// <summary>
		/// Handled value for LPID+16.
		/// </summary>
		public bool LostPacketIdPlus16Handled { get; set; }

		/// <summary>
		/// @copydoc Nack::GetLostPacketIdPlusHandled
		/// </summary>
		/// <param name="value">A LPID plus value.</param>
		/// <exception cref="System.Exception">When `value` is out of range.</exception>
		/// <returns>TRUE if handled.</returns>
		public bool GetLostPacketIdPlusHandled(int value) {
			// Unlike the lost-flag accessors, offset 0 is valid here and refers to PacketId
			// itself.
			switch (value) {
				case 0:
					return PacketIdHandled;
				case 1:
					return LostPacketIdPlus1Handled;
				case 2:
					return LostPacketIdPlus2Handled;
				case 3:
					return LostPacketIdPlus3Handled;
				case 4:
					return LostPacketIdPlus4Handled;
				case 5:
					return LostPacketIdPlus5Handled;
				case 6:
					return LostPacketIdPlus6Handled;
				case 7:
					return LostPacketIdPlus7Handled;
				case 8:
					return LostPacketIdPlus8Handled;
				case 9:
					return LostPacketIdPlus9Handled;
				case 10:
					return LostPacketIdPlus10Handled;
				case 11:
					return LostPacketIdPlus11Handled;
				case 12:
					return LostPacketIdPlus12Handled;
				case 13:
					return LostPacketIdPlus13Handled;
				case 14:
					return LostPacketIdPlus14Handled;
				case 15:
					return LostPacketIdPlus15Handled;
				case 16:
					return LostPacketIdPlus16Handled;
				default:
					throw new Exception("Value must be in the range 0-16.");
			}
		}

		/// <summary>
		/// @copydoc Nack::SetLostPacketIdPlusHandled
		/// </summary>
		/// <param name="value">A LPID plus value.</param>
		/// <param name="handled">A value indicating whether the packet is handled.</param>
		/// <exception cref="System.Exception">When `value` is out of range.</exception>
		public void SetLostPacketIdPlusHandled(int value, bool handled) {
			switch (value) {
				case 0:
					PacketIdHandled = handled;
					break;
				case 1:
					LostPacketIdPlus1Handled = handled;
					break;
				case 2:
					LostPacketIdPlus2Handled = handled;
					break;
				case 3:
					LostPacketIdPlus3Handled = handled;
					break;
				case 4:
					LostPacketIdPlus4Handled = handled;
					break;
				case 5:
					LostPacketIdPlus5Handled = handled;
					break;
				case 6:
					LostPacketIdPlus6Handled = handled;
					break;
				case 7:
					LostPacketIdPlus7Handled = handled;
					break;
				case 8:
					LostPacketIdPlus8Handled = handled;
					break;
				case 9:
					LostPacketIdPlus9Handled = handled;
					break;
				case 10:
					LostPacketIdPlus10Handled = handled;
					break;
				case 11:
					LostPacketIdPlus11Handled = handled;
					break;
				case 12:
					LostPacketIdPlus12Handled = handled;
					break;
				case 13:
					LostPacketIdPlus13Handled = handled;
					break;
				case 14:
					LostPacketIdPlus14Handled = handled;
					break;
				case 15:
					LostPacketIdPlus15Handled = handled;
					break;
				case 16:
					LostPacketIdPlus16Handled = handled;
					break;
				default:
					throw new Exception("Value must be in the range 0-16.");
			}
		}

		/// <summary>
		/// @copydoc Nack::Handled
		/// </summary>
		public bool Handled {
			get {
				// Handled flags live only on this object and are not part of DataBuffer, so they
				// are not kept when the bytes are parsed again. Handled needs PacketId handled
				// plus every set lost bit handled; clear bits are ignored.
				if (!PacketIdHandled) {
					return false;
				}
				for (var i = 1; i <= 16; i++) {
					if (GetLostPacketIdPlus(i) && !GetLostPacketIdPlusHandled(i)) {
						return false;
					}
				}
				return true;
			}
		}

		/// <summary>
		/// @copydoc Nack::Flush
		/// </summary>
		public void Flush() {
			// When PacketId itself is handled, Flush moves PacketId to the first lost packet not
			// yet handled and re-bases the remaining flags on it. Say PacketId is 100 and handled,
			// and +2 and +5 are lost and unhandled. PacketId becomes 102, and only +3 is set,
			// standing for 105.
			if (PacketIdHandled) {
				// get first unhandled
				var firstUnhandled = -1;
				var firstUnhandledValue = 0;
				var unhandled = new bool[17];
				for (var i = 1; i <= 16; i++) {
					var temp = GetLostPacketIdPlus(i) && !GetLostPacketIdPlusHandled(i);
					if (firstUnhandled == -1) {
						if (temp) {
							firstUnhandled = PacketId + i;
							firstUnhandledValue = i;
						}
					}
					else {
						// Offsets are taken relative to the new PacketId, so the index is at most
						// 15 and unhandled[16] always stays false.
						unhandled[i - firstUnhandledValue] = temp;
					}
				}

				// set packet ID
				PacketId = firstUnhandled;
				PacketIdHandled = false;

				// update lost packet IDs
				for (var i = 1; i <= 16; i++) {
					SetLostPacketIdPlus(i, unhandled[i]);
					// Handled flags are cleared for every offset, because after re-basing each bit
					// stands for a different packet ID.
					SetLostPacketIdPlusHandled(i, false);
				}

			}
			else {
				// update lost packet IDs
				for (var i = 1; i <= 16; i++) {
					// Without a handled PacketId, the ID stays put. A lost flag survives only if
					// it was not yet handled, and all per-offset handled flags are reset.
					var lost = GetLostPacketIdPlus(i) && !GetLostPacketIdPlusHandled(i);
					SetLostPacketIdPlus(i, lost);
					SetLostPacketIdPlusHandled(i, false);
				}
			}
		}

		/// <summary>
		/// Initializes a new instance of the GenericNack class.
		/// </summary>
		public GenericNack()
			: this(DataBuffer.Allocate(FixedPayloadLength)) {
		}

		/// <summary>
		/// Initializes a new instance of the GenericNack class.
		/// </summary>
		/// <param name="buffer">A DataBuffer containing a GenericNack.</param>
		public GenericNack(DataBuffer buffer) {
			// A short buffer is resized to 4 bytes rather than rejected.
			if (buffer.Length < FixedPayloadLength) {
				buffer.Resize(FixedPayloadLength);
			}
			DataBuffer = buffer;
		}
	}
}
