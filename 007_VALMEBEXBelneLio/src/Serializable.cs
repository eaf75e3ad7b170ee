namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base of objects that keep the JSON they were read from or last written to.
	/// Setters mark the object dirty; (de)serializing through the "Fast" paths of
	/// <see cref="JsonSerializer"/> stores the JSON and clears the flag.
	/// </summary>
	public abstract class Serializable
	{
		public bool IsDirty { get; set; }

		public string Serialized { get; set; }

		protected Serializable()
		{
			// A new object has no stored JSON yet, so it starts out dirty.
			IsDirty = true;
		}
	}
}
