using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base of the *Info classes: a <see cref="Report"/> (JSON property hooks, Process* helpers) with an identifier.
	/// </summary>
	public abstract class Info : Report
	{
		public string Id { get; set; }

		/// <summary>
		/// The base properties are written first, and "id" is left out when null.
		/// </summary>
		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			if (Id != null)
			{
				jsonObject["id"] = JsonSerializer.SerializeString(Id);
			}
		}

		/// <summary>
		/// The base class sees every key too, including "id".
		/// </summary>
		protected override void DeserializeProperties(string key, string valueJson)
		{
			base.DeserializeProperties(key, valueJson);
			if (key == "id")
			{
				Id = JsonSerializer.DeserializeString(valueJson);
			}
		}
	}
}
