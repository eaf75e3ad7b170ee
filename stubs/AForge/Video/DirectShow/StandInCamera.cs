// Stand-in replacement for AForge.NET, written from the calls made by VALMEBEX.BelneLio.AForge (011).
using System;
using System.Drawing;

namespace AForge.Video.DirectShow
{
	/// <summary>
	/// The camera that the DirectShow stand-in lists and captures from: no hardware, it paints
	/// colour bars, a moving square and the frame number (as 16 black/white blocks, most significant first).
	/// </summary>
	internal class StandInCamera
	{
		private static readonly StandInCamera[] _All = new[]
		{
			new StandInCamera("Stand-in Camera", "@device:standin:camera0", new[]
			{
				new VideoCapabilities(320, 240, 30),
				new VideoCapabilities(640, 480, 15),
				new VideoCapabilities(640, 480, 30),
				new VideoCapabilities(1280, 720, 30),
			}),
		};

		private static readonly Color[] _BarColors = new[]
		{
			Color.White, Color.Yellow, Color.Cyan, Color.Lime, Color.Magenta, Color.Red, Color.Blue,
		};

		public const int CounterBits = 16;

		/// <summary>
		/// Gets all stand-in cameras.
		/// </summary>
		public static StandInCamera[] All
		{
			get { return _All; }
		}

		public string Name { get; private set; }

		public string MonikerString { get; private set; }

		public VideoCapabilities[] Capabilities { get; private set; }

		private StandInCamera(string name, string monikerString, VideoCapabilities[] capabilities)
		{
			Name = name;
			MonikerString = monikerString;
			Capabilities = capabilities;
		}

		/// <summary>
		/// Finds the camera with the moniker, or returns null.
		/// </summary>
		public static StandInCamera Find(string monikerString)
		{
			foreach (var camera in _All)
			{
				if (camera.MonikerString == monikerString)
				{
					return camera;
				}
			}
			return null;
		}

		/// <summary>
		/// Paints frame number <paramref name="frameNumber"/> onto <paramref name="frame"/>.
		/// </summary>
		public void Paint(Bitmap frame, long frameNumber)
		{
			var width = frame.Width;
			var height = frame.Height;
			var barsHeight = height * 3 / 4;
			using (var graphics = Graphics.FromImage(frame))
			{
				for (var i = 0; i < _BarColors.Length; i++)
				{
					var left = width * i / _BarColors.Length;
					var right = width * (i + 1) / _BarColors.Length;
					using (var brush = new SolidBrush(_BarColors[i]))
					{
						graphics.FillRectangle(brush, left, 0, right - left, barsHeight);
					}
				}

				graphics.FillRectangle(Brushes.DimGray, 0, barsHeight, width, height - barsHeight);

				// the moving square, one step of an eighth of its size per frame
				var size = Math.Max(1, (height - barsHeight) / 2);
				var travel = Math.Max(1, width - size);
				var step = Math.Max(1, size / 8);
				var x = (int)((frameNumber * step) % (2 * travel));
				if (x > travel)
				{
					x = 2 * travel - x;
				}
				graphics.FillRectangle(Brushes.White, x, barsHeight, size, size);

				// the frame number, along the bottom
				var blockWidth = Math.Max(1, width / CounterBits);
				var blockHeight = Math.Max(1, (height - barsHeight) / 2);
				for (var bit = 0; bit < CounterBits; bit++)
				{
					var on = ((frameNumber >> (CounterBits - 1 - bit)) & 1) != 0;
					graphics.FillRectangle(on ? Brushes.White : Brushes.Black, bit * blockWidth, height - blockHeight, blockWidth, blockHeight);
				}
			}
		}
	}
}
