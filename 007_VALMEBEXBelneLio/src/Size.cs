using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A width and height in pixels.
	/// </summary>
	public class Size
	{
		/// <summary>
		/// Gets or sets the width.
		/// </summary>
		public int Width { get; set; }

		/// <summary>
		/// Gets or sets the height.
		/// </summary>
		public int Height { get; set; }

		/// <summary>
		/// Gets a new zero size.
		/// </summary>
		public static Size Empty
		{
			// Returns a new instance on each call because Size is mutable. A shared instance could
			// be changed by any caller.
			get { return new Size(0, 0); }
		}

		public Size(int width, int height)
		{
			Width = width;
			Height = height;
		}

		/// <summary>
		/// Checks whether this size has the same width and height as another.
		/// </summary>
		public bool IsEquivalent(Size size)
		{
			return IsEquivalent(this, size);
		}

		/// <summary>
		/// Checks whether two sizes have the same width and height (two nulls are equivalent).
		/// </summary>
		public static bool IsEquivalent(Size size1, Size size2)
		{
			// This also covers two nulls, which count as equivalent.
			if (ReferenceEquals(size1, size2))
			{
				return true;
			}
			if (ReferenceEquals(size1, null) || ReferenceEquals(size2, null))
			{
				return false;
			}
			return size1.Width == size2.Width && size1.Height == size2.Height;
		}

		/// <summary>
		/// Serializes a size to JSON ({"width":w,"height":h}).
		/// </summary>
		public static string ToJson(Size size)
		{
			return JsonSerializer.SerializeObject(size, (s, dict) =>
			{
				dict["width"] = JsonSerializer.SerializeInteger(s.Width);
				dict["height"] = JsonSerializer.SerializeInteger(s.Height);
			});
		}

		/// <summary>
		/// Deserializes a size from JSON.
		/// </summary>
		public static Size FromJson(string sizeJson)
		{
			// A key that is missing keeps the 0 set by the factory. Unknown keys are ignored.
			return JsonSerializer.DeserializeObject(sizeJson, () => new Size(0, 0), (s, key, valueJson) =>
			{
				switch (key)
				{
					case "width":
						s.Width = (int)JsonSerializer.DeserializeInteger(valueJson);
						break;
					case "height":
						s.Height = (int)JsonSerializer.DeserializeInteger(valueJson);
						break;
				}
			});
		}

		/// <summary>
		/// Converts to a System.Drawing size.
		/// </summary>
		public System.Drawing.Size ToStruct()
		{
			return new System.Drawing.Size(Width, Height);
		}

		/// <summary>
		/// Converts from a System.Drawing size.
		/// </summary>
		public static Size FromStruct(System.Drawing.Size size)
		{
			return new Size(size.Width, size.Height);
		}

		public override string ToString()
		{
			// Formats as width, "x", height, e.g. 640x480.
			return Width + "x" + Height;
		}
	}
}
