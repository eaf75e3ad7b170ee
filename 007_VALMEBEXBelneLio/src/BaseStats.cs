/*
 * Stamps each stats object with the current UTC time at construction. It maps Id and Timestamp to
 * and from JSON-encoded property values through two virtual hooks that are keyed by property name.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base of the *Stats classes: an identifier, the time the stats were taken and the JSON property hooks.
	/// </summary>
	public abstract class BaseStats
	{
		private const string TimestampFormat = "yyyy-MM-dd'T'HH:mm:ss.fff'Z'";

		public string Id { get; set; }

		public DateTime Timestamp { get; set; }

		protected BaseStats()
		{
			Timestamp = DateTime.UtcNow;
		}

		protected virtual void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			if (Id != null)
			{
				jsonObject["id"] = JsonSerializer.SerializeString(Id);
			}
			// The value is converted to UTC before formatting so that the literal Z suffix holds;
			// ToUniversalTime treats a value of Unspecified kind as local.
			jsonObject["timestamp"] = JsonSerializer.SerializeString(Timestamp.ToUniversalTime().ToString(TimestampFormat, CultureInfo.InvariantCulture));
		}

		protected virtual void DeserializeProperties(string key, string valueJson)
		{
			switch (key)
			{
				case "id":
					Id = JsonSerializer.DeserializeString(valueJson);
					break;
				case "timestamp":
					var timestamp = JsonSerializer.DeserializeString(valueJson);
					DateTime value;
					// A missing or unparsable timestamp leaves the constructor's value in place,
					// and the chosen styles make a parsed value UTC.
					if (timestamp != null && DateTime.TryParse(timestamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out value))
					{
						Timestamp = value;
					}
					break;
			}
		}
	}
}
