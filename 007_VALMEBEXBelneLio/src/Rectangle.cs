using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// A region: an origin and a size, in pixels. Rectangles compare equal by value.
	/// </summary>
	public class Rectangle
	{
		private Point _Origin;
		private Size _Size;

		/// <summary>
		/// Gets or sets the top-left corner.
		/// </summary>
		public Point Origin
		{
			get { return _Origin; }
			set
			{
				// Null is refused so that X, Y, Width and Height can read through Origin and Size
				// without checks.
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				_Origin = value;
			}
		}

		/// <summary>
		/// Gets or sets the size.
		/// </summary>
		public Size Size
		{
			get { return _Size; }
			set
			{
				if (value == null)
				{
					throw new ArgumentNullException("value");
				}
				_Size = value;
			}
		}

		public int X
		{
			get { return Origin.X; }
		}

		public int Y
		{
			get { return Origin.Y; }
		}

		public int Width
		{
			get { return Size.Width; }
		}

		public int Height
		{
			get { return Size.Height; }
		}

		/// <summary>
		/// Gets a new rectangle at (0, 0) of size 0x0.
		/// </summary>
		public static Rectangle Empty
		{
			// A new instance on each get, since a Rectangle can be changed through its setters.
			get { return new Rectangle(0, 0, 0, 0); }
		}

		public Rectangle(Point origin, Size size)
		{
			Origin = origin;
			Size = size;
		}

		public Rectangle(int x, int y, int width, int height)
			: this(new Point(x, y), new Size(width, height))
		{
		}

		/// <summary>
		/// Converts from a System.Drawing rectangle.
		/// </summary>
		public static Rectangle FromStruct(System.Drawing.Rectangle rectangle)
		{
			return new Rectangle(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height);
		}

		/// <summary>
		/// Converts to a System.Drawing rectangle.
		/// </summary>
		public System.Drawing.Rectangle ToStruct()
		{
			return new System.Drawing.Rectangle(X, Y, Width, Height);
		}

		/// <summary>
		/// Lets a rectangle be passed where System.Drawing expects one.
		/// </summary>
		public static implicit operator System.Drawing.Rectangle(Rectangle rectangle)
		{
			// A null rectangle throws here, because there is no struct value for null.
			return rectangle.ToStruct();
		}

		public static bool operator ==(Rectangle rectangle1, Rectangle rectangle2)
		{
			// ReferenceEquals is used rather than ==, so these checks don't call this operator
			// again.
			if (ReferenceEquals(rectangle1, rectangle2))
			{
				return true;
			}
			if (ReferenceEquals(rectangle1, null) || ReferenceEquals(rectangle2, null))
			{
				return false;
			}
			return rectangle1.X == rectangle2.X && rectangle1.Y == rectangle2.Y
				&& rectangle1.Width == rectangle2.Width && rectangle1.Height == rectangle2.Height;
		}

		public static bool operator !=(Rectangle rectangle1, Rectangle rectangle2)
		{
			return !(rectangle1 == rectangle2);
		}

		public override bool Equals(object obj)
		{
			// An obj that is not a Rectangle becomes null and so compares unequal.
			return this == (obj as Rectangle);
		}

		public override int GetHashCode()
		{
			// Uses the same four values as ==, so rectangles that compare equal get equal hashes.
			return ((X * 31 + Y) * 31 + Width) * 31 + Height;
		}

		public override string ToString()
		{
			return Origin + " " + Size;
		}
	}
}
