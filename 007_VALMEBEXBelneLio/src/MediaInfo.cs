using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Base class for types used to hold media info like stats.
	/// </summary>
    public abstract class MediaInfo : Info
    {
        /// <summary>
        /// These only forward to Info. Subclasses add their stats fields by calling base first and
        /// then handling their own keys.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
        }

        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);
        }
    }
}
