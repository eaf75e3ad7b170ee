/*
 * Provides an abstract base with empty serialization hooks and static change-detection helpers.
 * Each Process helper compares a new value against an old one. It returns the new value when the
 * two differ, or null (default for generics) when they are the same, so a caller can keep only
 * changed fields. Arrays count as unchanged when they are the same reference, or when they have
 * equal length and equal elements in order; objects are compared with IsEquivalent.
 */
namespace VALMEBEX.BelneLio
{
	public abstract class Report
	{
		/// <summary>
		/// Both hooks do nothing here; subclasses override them to add or read keys.
		/// </summary>
		protected virtual void SerializeProperties(System.Collections.Generic.Dictionary<string, string> jsonObject)
		{
		}

		protected virtual void DeserializeProperties(string key, string valueJson)
		{
		}

		public static bool? ProcessBoolean(bool newValue, bool oldValue)
		{
			// Example: ProcessBoolean(true, false) gives true, and ProcessBoolean(true, true)
			// gives null.
			return newValue != oldValue ? (bool?)newValue : null;
		}

		public static short? ProcessShort(short newValue, short oldValue)
		{
			return newValue != oldValue ? (short?)newValue : null;
		}

		public static int? ProcessInteger(int newValue, int oldValue)
		{
			return newValue != oldValue ? (int?)newValue : null;
		}

		public static long? ProcessLong(long newValue, long oldValue)
		{
			return newValue != oldValue ? (long?)newValue : null;
		}

		public static float? ProcessFloat(float newValue, float oldValue)
		{
			// NaN is never equal to itself, so passing NaN as both values reports a change and
			// returns NaN; the double version behaves the same way.
			return newValue != oldValue ? (float?)newValue : null;
		}

		public static double? ProcessDouble(double newValue, double oldValue)
		{
			return newValue != oldValue ? (double?)newValue : null;
		}

		public static string ProcessString(string newValue, string oldValue)
		{
			// String != compares text, not references. A null result can mean either no change or
			// a new value of null, so ProcessString(null, "a") looks the same as no change.
			return newValue != oldValue ? newValue : null;
		}

		public static bool[] ProcessBooleanArray(bool[] newValues, bool[] oldValues)
		{
			// The same reference, including both values being null, means unchanged.
			if (newValues == oldValues)
			{
				return null;
			}
			// When only one side is null the new value is returned, so a new null also comes back
			// as null.
			if (newValues == null || oldValues == null)
			{
				return newValues;
			}
			if (oldValues.Length == newValues.Length)
			{
				for (int index = 0; index < newValues.Length; index++)
				{
					if (newValues[index] != oldValues[index])
					{
						return newValues;
					}
				}
				return null;
			}
			return newValues;
		}

		public static short[] ProcessShortArray(short[] newValues, short[] oldValues)
		{
			if (newValues == oldValues)
			{
				return null;
			}
			if (newValues == null || oldValues == null)
			{
				return newValues;
			}
			if (oldValues.Length == newValues.Length)
			{
				for (int index = 0; index < newValues.Length; index++)
				{
					if (newValues[index] != oldValues[index])
					{
						return newValues;
					}
				}
				return null;
			}
			return newValues;
		}

		public static int[] ProcessIntegerArray(int[] newValues, int[] oldValues)
		{
			if (newValues == oldValues)
			{
				return null;
			}
			if (newValues == null || oldValues == null)
			{
				return newValues;
			}
			// Example: new {1,2} against old {1,2} gives null, while against {1,3} or {1} it gives
			// the new array.
			if (oldValues.Length == newValues.Length)
			{
				for (int index = 0; index < newValues.Length; index++)
				{
					if (newValues[index] != oldValues[index])
					{
						return newValues;
					}
				}
				return null;
			}
			return newValues;
		}

		public static long[] ProcessLongArray(long[] newValues, long[] oldValues)
		{
			if (newValues == oldValues)
			{
				return null;
			}
			if (newValues == null || oldValues == null)
			{
				return newValues;
			}
			if (oldValues.Length == newValues.Length)
			{
				for (int index = 0; index < newValues.Length; index++)
				{
					if (newValues[index] != oldValues[index])
					{
						return newValues;
					}
				}
				return null;
			}
			return newValues;
		}

		public static float[] ProcessFloatArray(float[] newValues, float[] oldValues)
		{
			if (newValues == oldValues)
			{
				return null;
			}
			if (newValues == null || oldValues == null)
			{
				return newValues;
			}
			if (oldValues.Length == newValues.Length)
			{
				for (int index = 0; index < newValues.Length; index++)
				{
					if (newValues[index] != oldValues[index])
					{
						return newValues;
					}
				}
				return null;
			}
			return newValues;
		}

		/// <summary>
		/// This overload takes double arrays despite its name; the compiler picks it by argument
		/// type.
		/// </summary>
		public static double[] ProcessFloatArray(double[] newValues, double[] oldValues)
		{
			if (newValues == oldValues)
			{
				return null;
			}
			if (newValues == null || oldValues == null)
			{
				return newValues;
			}
			if (oldValues.Length == newValues.Length)
			{
				for (int index = 0; index < newValues.Length; index++)
				{
					if (newValues[index] != oldValues[index])
					{
						return newValues;
					}
				}
				return null;
			}
			return newValues;
		}

		public static T ProcessObject<T>(T newValue, T oldValue) where T : class, IEquivalent<T>
		{
			// With the class constraint, == here compares references, so two distinct but
			// equivalent objects fall through to IsEquivalent.
			if (newValue == oldValue)
			{
				return default(T);
			}
			if (newValue == null || oldValue == null)
			{
				return newValue;
			}
			if (newValue.IsEquivalent(oldValue))
			{
				return default(T);
			}
			return newValue;
		}

		public static T[] ProcessArray<T>(T[] newValues, T[] oldValues) where T : IEquivalent<T>
		{
			if (newValues == oldValues)
			{
				return null;
			}
			if (newValues == null || oldValues == null)
			{
				return newValues;
			}
			if (oldValues.Length == newValues.Length)
			{
				for (int index = 0; index < newValues.Length; index++)
				{
					// IsEquivalent is called on each new element, so when T is a reference type
					// and the lengths match, a null element in newValues throws
					// NullReferenceException.
					if (!newValues[index].IsEquivalent(oldValues[index]))
					{
						return newValues;
					}
				}
				return null;
			}
			return newValues;
		}
	}
}
