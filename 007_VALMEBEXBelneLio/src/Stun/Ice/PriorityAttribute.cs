using System;

namespace VALMEBEX.BelneLio.Stun.Ice
{
	/// <summary>
	/// A Priority STUN Attribute.
	/// </summary>
	public class PriorityAttribute : Attribute
	{
		/// <summary>
		/// The Priority associated with this candidate.
		/// </summary>
		public Int64 Priority { get; set; }

		public override Int32 TypeValue
		{
			get { return Attribute.PriorityType; }
		}

		private PriorityAttribute()
		{
		}

		public PriorityAttribute(Int64 priority)
		{
			Priority = priority;
		}

		/// <summary>
		/// Reads only 4 bytes, although Priority is Int64. GetValueLength and WriteValueTo use the
		/// same 4-byte width, so keep all three in step.
		/// </summary>
		public static PriorityAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new PriorityAttribute
				{
					Priority = buffer.Read32(offset)
				};
		}

		/// <summary>
		/// Fixed length, independent of the Priority value.
		/// </summary>
		protected override Int32 GetValueLength()
		{
			return 4;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			buffer.Write32(Priority, offset);
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return String.Format("PRIORITY {0}", Priority.ToString());
		}
	}
}
