using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Converts stream directions to and from their SDP names and toggles their send and receive halves.
	/// </summary>
	public static class StreamDirectionHelper
	{
		/// <summary>
		/// Gets the SDP name ("sendrecv", "sendonly", "recvonly", "inactive") of a direction, or null if it is unset.
		/// </summary>
		public static string DirectionToString(StreamDirection direction)
		{
			switch (direction)
			{
				case StreamDirection.SendReceive:
					return "sendrecv";
				case StreamDirection.SendOnly:
					return "sendonly";
				case StreamDirection.ReceiveOnly:
					return "recvonly";
				case StreamDirection.Inactive:
					return "inactive";
			}
			// Unset, and any value without a case, gives null, so callers must handle a missing
			// name.
			return null;
		}

		/// <summary>
		/// Gets the direction of an SDP name; Unset if the name is null or unknown.
		/// </summary>
		public static StreamDirection DirectionFromString(string direction)
		{
			if (direction == null)
			{
				return StreamDirection.Unset;
			}
			// Trims and lower-cases first, so " SendOnly " and "SENDONLY" parse the same.
			switch (direction.Trim().ToLowerInvariant())
			{
				case "sendrecv":
					return StreamDirection.SendReceive;
				case "sendonly":
					return StreamDirection.SendOnly;
				case "recvonly":
					return StreamDirection.ReceiveOnly;
				case "inactive":
					return StreamDirection.Inactive;
			}
			return StreamDirection.Unset;
		}

		/// <summary>
		/// Only ReceiveOnly and Inactive count as send-disabled, so Unset reads as sending enabled.
		/// </summary>
		public static bool IsSendDisabled(StreamDirection direction)
		{
			return direction == StreamDirection.ReceiveOnly || direction == StreamDirection.Inactive;
		}

		public static bool IsReceiveDisabled(StreamDirection direction)
		{
			return direction == StreamDirection.SendOnly || direction == StreamDirection.Inactive;
		}

		/// <summary>
		/// Gets the direction with sending turned off or on, keeping its receive half.
		/// </summary>
		public static StreamDirection SetSendDisabled(StreamDirection direction, bool disabled)
		{
			// Example: SetSendDisabled(SendReceive, true) gives ReceiveOnly. Since Unset counts as
			// receive enabled, SetSendDisabled(Unset, false) gives SendReceive.
			return Compose(!disabled, !IsReceiveDisabled(direction));
		}

		/// <summary>
		/// Gets the direction with receiving turned off or on, keeping its send half.
		/// </summary>
		public static StreamDirection SetReceiveDisabled(StreamDirection direction, bool disabled)
		{
			return Compose(!IsSendDisabled(direction), !disabled);
		}

		public static bool IsSendDisabled(string direction)
		{
			return IsSendDisabled(DirectionFromString(direction));
		}

		public static bool IsReceiveDisabled(string direction)
		{
			return IsReceiveDisabled(DirectionFromString(direction));
		}

		/// <summary>
		/// Gets the SDP name of the direction with sending turned off or on, keeping its receive half.
		/// </summary>
		public static string SetSendDisabled(string direction, bool disabled)
		{
			// A null or unknown name parses as Unset, so SetSendDisabled(null, true) gives
			// "recvonly". The result is always a full name, never null.
			return DirectionToString(SetSendDisabled(DirectionFromString(direction), disabled));
		}

		/// <summary>
		/// Gets the SDP name of the direction with receiving turned off or on, keeping its send half.
		/// </summary>
		public static string SetReceiveDisabled(string direction, bool disabled)
		{
			return DirectionToString(SetReceiveDisabled(DirectionFromString(direction), disabled));
		}

		/// <summary>
		/// Never returns Unset, so every Set method yields a concrete direction.
		/// </summary>
		private static StreamDirection Compose(bool send, bool receive)
		{
			if (send && receive)
			{
				return StreamDirection.SendReceive;
			}
			if (send)
			{
				return StreamDirection.SendOnly;
			}
			if (receive)
			{
				return StreamDirection.ReceiveOnly;
			}
			return StreamDirection.Inactive;
		}
	}
}
