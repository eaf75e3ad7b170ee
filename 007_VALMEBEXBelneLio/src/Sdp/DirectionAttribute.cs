/*
 * Base for the direction attributes, with a factory that turns a StreamDirection into the matching
 * attribute subclass.
 */
using System;

namespace VALMEBEX.BelneLio.Sdp {
	public abstract class DirectionAttribute : Attribute {
		/// <summary>
		/// The stream direction the attribute is expressing.
		/// </summary>
		public abstract StreamDirection StreamDirection { get; }

		/// <summary>
		/// Unset is treated as Inactive and only logged at debug level; any value other than the
		/// five handled throws, for example an out-of-range integer cast to StreamDirection.
		/// </summary>
		public static DirectionAttribute GenerateDirectionAttribute(StreamDirection direction) {
			if (direction == StreamDirection.Inactive || direction == StreamDirection.Unset) {
				if (direction == StreamDirection.Unset) {
					Log.Debug("Attempted to create Sdp Direction attribute with unset direction. Creating Inactive direction attribute instead.");
				}
				return new InactiveAttribute();
			} else if (direction == StreamDirection.SendOnly) {
				return new SendOnlyAttribute();
			} else if (direction == StreamDirection.ReceiveOnly) {
				return new ReceiveOnlyAttribute();
			} else if (direction == StreamDirection.SendReceive) {
				return new SendReceiveAttribute();
			}

			throw new System.Exception("Unexpected Sdp.StreamDirection");
		}
	}
}
