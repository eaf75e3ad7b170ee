namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// An x and y coordinate in pixels.
	/// </summary>
	public class Point
	{
		/// <summary>
		/// Gets or sets the x coordinate.
		/// </summary>
		public int X { get; set; }

		/// <summary>
		/// Gets or sets the y coordinate.
		/// </summary>
		public int Y { get; set; }

		public Point(int x, int y)
		{
			X = x;
			Y = y;
		}

		public override string ToString()
		{
			// Formats as "(x, y)", for example "(3, -4)".
			return "(" + X + ", " + Y + ")";
		}
	}
}
