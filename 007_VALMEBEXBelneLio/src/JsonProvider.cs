namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base of the pluggable whole-object JSON converters (DataContract, Newtonsoft.Json…).
	/// </summary>
	public abstract class JsonProvider
	{
		/// <summary>
		/// Serialize accepts only reference types, while Deserialize has no such constraint.
		/// </summary>
		public abstract string Serialize<T>(T value) where T : class;

		public abstract T Deserialize<T>(string valueJson);
	}
}
