using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base of the *Info classes: an identifier and the JSON property hooks the subclasses extend.
	/// </summary>
	public abstract class Info
	{
		public string Id { get; set; }

		protected virtual void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			if (Id != null)
			{
				jsonObject["id"] = JsonSerializer.SerializeString(Id);
			}
		}

		protected virtual void DeserializeProperties(string key, string valueJson)
		{
			if (key == "id")
			{
				Id = JsonSerializer.DeserializeString(valueJson);
			}
		}
	}
}
