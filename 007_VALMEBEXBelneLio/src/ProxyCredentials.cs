namespace VALMEBEX.BelneLio
{
	public class ProxyCredentials
	{
		public string Username { get; set; }
		public string Password { get; set; }

		/// <summary>
		/// Parameterless and private; FromJson uses it to create the instance before filling
		/// fields.
		/// </summary>
		ProxyCredentials()
		{

		}

		public ProxyCredentials(string username, string password)
		{
			Username = username;
			Password = password;
		}

		/// <summary>
		/// Turns this instance into JSON.
		/// </summary>
		/// <returns>Returns the JSON.</returns>
		public string ToJson()
		{
			return ProxyCredentials.ToJson(this);
		}

		/// <summary>
		/// Turns an instance into JSON.
		/// </summary>
		/// <param name="instance">The instance.</param>
		/// <returns>Returns the JSON.</returns>
		public static string ToJson(ProxyCredentials instance)
		{
			return JsonSerializer.SerializeObject<ProxyCredentials>(instance, (obj, jsonObj) =>
			{
				// Null fields are left out of the JSON, so FromJson leaves them null.
				if (obj.Username != null)
				{
					jsonObj["username"] = JsonSerializer.SerializeString(obj.Username);
				}
				if (obj.Password != null)
				{
					jsonObj["password"] = JsonSerializer.SerializeString(obj.Password);
				}
			});
		}

		/// <summary>
		/// Turns JSON into an instance.
		/// </summary>
		/// <param name="instanceJson">The instance JSON.</param>
		/// <returns>Returns the instance.</returns>
		public static ProxyCredentials FromJson(string instanceJson)
		{
			return JsonSerializer.DeserializeObject<ProxyCredentials>(instanceJson, () => 
			{
				return new ProxyCredentials();
			}, (obj, key, valueJson) =>
			{
				// Unrecognised keys are ignored.
				switch (key)
				{
					case "username":
						obj.Username = JsonSerializer.DeserializeString(valueJson);
						break;
					case "password":
						obj.Password = JsonSerializer.DeserializeString(valueJson);
						break;
				}
			});
		}
	}
}
