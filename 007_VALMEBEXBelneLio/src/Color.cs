namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A class that contains RGB color values (for displaying up to 16777216 colors).
	/// </summary>
	public class Color
	{
		/// <summary>
		/// Gets the red component.
		/// </summary>
		/// <value>
		/// The red component.
		/// </value>
		public int R
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the green component.
		/// </summary>
		/// <value>
		/// The green component.
		/// </value>
		public int G
		{
			get;
			private set;
		}

		/// <summary>
		/// Gets the blue component.
		/// </summary>
		/// <value>
		/// The blue component.
		/// </value>
		public int B
		{
			get;
			private set;
		}

		/// <summary>
		/// Initializes a new instance of the <see cref="Color"/> class.
		/// </summary>
		/// <param name="r">The red component.</param>
		/// <param name="g">The green component.</param>
		/// <param name="b">The blue component.</param>
		public Color(int r, int g, int b)
		{
			// Components are clamped, not wrapped: 300 becomes 255 and -5 becomes 0. This keeps
			// them to 256 values each, which gives the 16777216 colors.
			R = MathAssistant.Max(0, MathAssistant.Min(255, r));
			G = MathAssistant.Max(0, MathAssistant.Min(255, g));
			B = MathAssistant.Max(0, MathAssistant.Min(255, b));
		}

		/// <summary>
		/// Returns an RGB color by its HSB description.
		/// </summary>
		/// <param name="hue">The hue (between 0 and 359).</param>
		/// <param name="saturation">The saturation (between 0 and 1).</param>
		/// <param name="brightness">The brightness (between 0 and 1).</param>
		/// <returns>The RGB color.</returns>
		public static Color FromHsb(double hue, double saturation, double brightness)
		{
			// Hue is capped at 359 so h = hue / 60 stays below 6 and (int)h is always 0 to 5.
			hue = MathAssistant.Max(0.0, MathAssistant.Min(359.0, hue));
			saturation = MathAssistant.Max(0.0, MathAssistant.Min(1.0, saturation));
			brightness = MathAssistant.Max(0.0, MathAssistant.Min(1.0, brightness));

			// With zero saturation the result is gray, and hue is ignored. Adding 0.5 rounds to
			// nearest: brightness 0.5 gives 127.5 + 0.5, truncated to 128.
			if (saturation == 0)
			{
				var value = (int)(brightness * 255.0 + 0.5);
				return new Color(value, value, value);
			}
			else
			{
				// h picks one of six 60-degree sectors and f is the position within it. Example:
				// hue 90, saturation 1, brightness 1 gives h = 1.5, f = 0.5, p = 0 and q = 0.5.
				// Case 1 then yields (128, 255, 0).
				var h = hue / 60.0;
				var f = h - MathAssistant.Floor(h);
				var p = brightness * (1.0 - saturation);
				var q = brightness * (1.0 - saturation * f);
				var t = brightness * (1.0 - (saturation * (1.0 - f)));
				// The default branch covers sector 5, hue 300 to 359.
				switch ((int)h)
				{
					case 0:
						return new Color((int)(brightness * 255.0 + 0.5), (int)(t * 255.0 + 0.5), (int)(p * 255.0 + 0.5));
					case 1:
						return new Color((int)(q * 255.0 + 0.5), (int)(brightness * 255.0 + 0.5), (int)(p * 255.0 + 0.5));
					case 2:
						return new Color((int)(p * 255.0 + 0.5), (int)(brightness * 255.0 + 0.5), (int)(t * 255.0 + 0.5));
					case 3:
						return new Color((int)(p * 255.0 + 0.5), (int)(q * 255.0 + 0.5), (int)(brightness * 255.0 + 0.5));
					case 4:
						return new Color((int)(t * 255.0 + 0.5), (int)(p * 255.0 + 0.5), (int)(brightness * 255.0 + 0.5));
					default:
						return new Color((int)(brightness * 255.0 + 0.5), (int)(p * 255.0 + 0.5), (int)(q * 255.0 + 0.5));
				}
			}
		}

		/// <summary>
		/// Gets the black color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Black
		{
			// Each of these getters builds a new instance on every call.
			get { return new Color(0, 0, 0); }
		}

		/// <summary>
		/// Gets the gray color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Gray
		{
			// Gray and the dark colors use 127, while FromHsb with brightness 0.5 rounds to 128.
			get { return new Color(127, 127, 127); }
		}

		/// <summary>
		/// Gets the white color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color White
		{
			get { return new Color(255, 255, 255); }
		}

		/// <summary>
		/// Gets the red color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Red
		{
			get { return new Color(255, 0, 0); }
		}

		/// <summary>
		/// Gets the green color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Green
		{
			get { return new Color(0, 255, 0); }
		}

		/// <summary>
		/// Gets the blue color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Blue
		{
			get { return new Color(0, 0, 255); }
		}

		/// <summary>
		/// Gets the dark red color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color DarkRed
		{
			get { return new Color(127, 0, 0); }
		}

		/// <summary>
		/// Gets the dark green color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color DarkGreen
		{
			get { return new Color(0, 127, 0); }
		}

		/// <summary>
		/// Gets the dark blue color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color DarkBlue
		{
			get { return new Color(0, 0, 127); }
		}

		/// <summary>
		/// Gets the yellow color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Yellow
		{
			get { return new Color(255, 255, 0); }
		}

		/// <summary>
		/// Gets the magenta color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Magenta
		{
			get { return new Color(255, 0, 255); }
		}

		/// <summary>
		/// Gets the cyan color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Cyan
		{
			get { return new Color(0, 255, 255); }
		}

		/// <summary>
		/// Gets the olive color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Olive
		{
			get { return new Color(127, 127, 0); }
		}

		/// <summary>
		/// Gets the purple color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Purple
		{
			get { return new Color(127, 0, 127); }
		}

		/// <summary>
		/// Gets the teal color.
		/// </summary>
		/// <value>
		/// The color.
		/// </value>
		public static Color Teal
		{
			get { return new Color(0, 127, 127); }
		}
	}
}
