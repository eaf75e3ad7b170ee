using System;

namespace VALMEBEX.BelneLio.Stun.Ice
{
	/// <summary>
	/// A UseCandidate STUN Attribute.
	/// </summary>
	public class UseCandidateAttribute : Attribute
	{
		public override Int32 TypeValue
		{
			get { return Attribute.UseCandidateType; }
		}

		public UseCandidateAttribute()
		{
		}

		/// <summary>
		/// The attribute carries no value, so nothing is read from the buffer and offset is
		/// ignored.
		/// </summary>
		public static UseCandidateAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new UseCandidateAttribute();
		}

		/// <summary>
		/// Zero-length value, so WriteValueTo writes nothing.
		/// </summary>
		protected override Int32 GetValueLength()
		{
			return 0;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return String.Format("USE-CANDIDATE");
		}
	}
}
