using System;

namespace VALMEBEX.BelneLio.Stun.Turn
{
	/// <summary>
	/// A Lifetime STUN attribute.
	/// </summary>
	public class LifetimeAttribute : Attribute
	{
		/// <summary>
		/// Gets the lifetime value.
		/// </summary>
		public Int64 Lifetime { get; set; }

		public override Int32 TypeValue
		{
			get { return Attribute.LifetimeType; }
		}

		private LifetimeAttribute()
		{
		}

		/// <summary>
		/// Constructs with the specified lifetime.
		/// </summary>
		/// <param name="lifetime">The lifetime</param>
		public LifetimeAttribute(Int64 lifetime)
		{
			Lifetime = lifetime;
		}

		/// <summary>
		/// Reads a 4-byte lifetime into an Int64 property. GetValueLength and WriteValueTo use the
		/// same 4-byte width, so change all three together.
		/// </summary>
		public static LifetimeAttribute ReadValueFrom(DataBuffer buffer, Int32 offset)
		{
			return new LifetimeAttribute
				{
					Lifetime = buffer.Read32(offset)
				};
		}

		/// <summary>
		/// Fixed at 4 bytes, whatever Lifetime holds.
		/// </summary>
		protected override Int32 GetValueLength()
		{
			return 4;
		}

		protected override void WriteValueTo(DataBuffer buffer, Int32 offset)
		{
			buffer.Write32(Lifetime, offset);
		}

		/// <summary>
		/// Returns a string that represents this instance.
		/// </summary>
		/// <returns>
		/// A string that represents this instance.
		/// </returns>
		public override string ToString()
		{
			return String.Format("LIFETIME {0}", Lifetime.ToString());
		}
	}
}
