using System;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Maths helpers.
	/// </summary>
	public static class MathAssistant
	{
		public const double Pi = Math.PI;

		/// <summary>
		/// Each overload forwards to System.Math, so NaN, infinity and overflow behave as they do
		/// there; the float and double Max and Min return NaN if either argument is NaN.
		/// </summary>
		public static int Max(int a, int b) { return Math.Max(a, b); }
		public static long Max(long a, long b) { return Math.Max(a, b); }
		public static float Max(float a, float b) { return Math.Max(a, b); }
		public static double Max(double a, double b) { return Math.Max(a, b); }

		public static int Min(int a, int b) { return Math.Min(a, b); }
		public static long Min(long a, long b) { return Math.Min(a, b); }
		public static float Min(float a, float b) { return Math.Min(a, b); }
		public static double Min(double a, double b) { return Math.Min(a, b); }

		/// <summary>
		/// As with Math.Abs, int.MinValue and long.MinValue have no positive counterpart and throw
		/// OverflowException.
		/// </summary>
		public static int Abs(int value) { return Math.Abs(value); }
		public static long Abs(long value) { return Math.Abs(value); }
		public static float Abs(float value) { return Math.Abs(value); }
		public static double Abs(double value) { return Math.Abs(value); }

		public static double Sqrt(double value) { return Math.Sqrt(value); }
		public static double Ceil(double value) { return Math.Ceiling(value); }
		public static double Floor(double value) { return Math.Floor(value); }
		/// <summary>
		/// Math.Round with no mode rounds halves to even, so 2.5 gives 2 and 3.5 gives 4.
		/// </summary>
		public static double Round(double value) { return Math.Round(value); }
		public static double Pow(double x, double y) { return Math.Pow(x, y); }
		public static double Sin(double value) { return Math.Sin(value); }
		public static double Exp(double value) { return Math.Exp(value); }
	}
}
