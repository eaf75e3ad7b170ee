/*
 * Attaches named values to any derived object through a dictionary that is created only when first
 * needed. The property, the getter and the setter all take the same private lock.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base of objects the application (or the SDK) can attach arbitrary named values to.
	/// </summary>
	public abstract class Dynamic : Serializable
	{
		private readonly object _dynamicLock = new object();
		private Dictionary<string, object> _dynamicProperties;

		/// <summary>
		/// Reading the property creates an empty dictionary if none exists, so it never returns
		/// null. A null can only come back after a caller assigns null.
		/// </summary>
		public Dictionary<string, object> DynamicProperties
		{
			get
			{
				lock (_dynamicLock)
				{
					if (_dynamicProperties == null)
					{
						_dynamicProperties = new Dictionary<string, object>();
					}
					return _dynamicProperties;
				}
			}
			set
			{
				lock (_dynamicLock)
				{
					_dynamicProperties = value;
				}
			}
		}

		public object GetDynamicValue(string key)
		{
			lock (_dynamicLock)
			{
				object value;
				// A null key, an absent key and a dictionary not yet created all return null. A
				// stored null therefore reads the same as a missing key.
				if (_dynamicProperties != null && key != null && _dynamicProperties.TryGetValue(key, out value))
				{
					return value;
				}
				return null;
			}
		}

		public void SetDynamicValue(string key, object value)
		{
			lock (_dynamicLock)
			{
				if (_dynamicProperties == null)
				{
					_dynamicProperties = new Dictionary<string, object>();
				}
				// Setting an existing key replaces its value instead of throwing.
				_dynamicProperties[key] = value;
			}
		}
	}
}
