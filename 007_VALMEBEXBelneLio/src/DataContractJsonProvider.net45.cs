/*
 * Converts objects to JSON text and back with DataContractJsonSerializer, passing UTF-8 bytes
 * through a memory stream.
 */
using System.IO;
using System.Runtime.Serialization.Json;

namespace VALMEBEX.BelneLio
{
	public class DataContractJsonProvider : JsonProvider
	{
		public override string Serialize<T>(T value) 
			where T : class
		{
			// A null value becomes the JSON literal null without using the serializer.
			if (value == null)
			{
				return "null";
			}
			using (var ms = new MemoryStream())
			{
				var object_value = value as object;
				// Uses the runtime type rather than T, so the serializer is built for the actual
				// object's class.
				var object_value_type = object_value.GetType();
				var s = new DataContractJsonSerializer(object_value_type);
				s.WriteObject(ms, value);

				var data = ms.ToArray();
				return Utf8.Decode(data, 0, data.Length);
			}
		}
		public override T Deserialize<T>(string valueJson) 
		{
			using (var ms = new MemoryStream(Utf8.Encode(valueJson)))
			{
				var s = new DataContractJsonSerializer(typeof(T));
				return (T)s.ReadObject(ms);
			}
		}
	}
}
