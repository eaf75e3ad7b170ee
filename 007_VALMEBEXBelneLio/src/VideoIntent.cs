using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A video stream's intent: the resolution and frame rate it means to send. From the gateway, the same fields are
	/// the limits the stream must keep to.
	/// </summary>
	public class VideoIntent : MediaIntent
	{
		/// <summary>
		/// Gets or sets the resolution, or null if not known yet.
		/// </summary>
		public Size Resolution { get; set; }

		/// <summary>
		/// Gets or sets the frame rate in frames per second, or -1 if not known.
		/// </summary>
		public double FrameRate { get; set; }

		public VideoIntent()
			: base(CommonConstants.ObtainVideoString())
		{
			// A new intent has an unknown frame rate (-1) and a null resolution.
			FrameRate = -1;
		}

		protected override void SerializeProperties(Dictionary<string, string> jsonObject)
		{
			base.SerializeProperties(jsonObject);
			// Unknown fields are left out of the JSON: a null resolution or any negative frame
			// rate writes no key.
			if (Resolution != null)
			{
				jsonObject["resolution"] = Size.ToJson(Resolution);
			}
			if (FrameRate >= 0)
			{
				jsonObject["frameRate"] = JsonSerializer.SerializeDouble(FrameRate);
			}
		}

		protected override void DeserializeProperties(string key, string valueJson)
		{
			// The base class reads the shared keys first. Keys matched neither there nor here are
			// ignored.
			base.DeserializeProperties(key, valueJson);
			switch (key)
			{
				case "resolution":
					Resolution = Size.FromJson(valueJson);
					break;
				case "frameRate":
					// A null result maps back to -1, so the unknown marker round-trips.
					FrameRate = JsonSerializer.DeserializeDouble(valueJson) ?? -1;
					break;
			}
		}
	}
}
