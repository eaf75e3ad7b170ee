/*
 * Adds payload-type lookup and format matching to a typed collection of media formats. When an add
 * or remove succeeds, the format is cached or uncached by its registered payload type, keyed by
 * the decimal string of that number. GetByPayloadType reads that cache. The equivalence and
 * compatibility queries scan Values in order and return the first match, or every match in the
 * GetCompatibles case. The cache and the scans use separate lock objects.
 */
using System;

namespace VALMEBEX.BelneLio
{
	public abstract class MediaFormatCollection<TFormat, TFormatCollection> : Collection<TFormat, TFormatCollection>
		where TFormat : MediaFormat<TFormat>
		where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection>
	{
		/// <summary>
		/// Keyed by RegisteredPayloadType.ToString(), so a format registered as 96 is found by
		/// passing "96". Only formats with a registered payload type of 0 or more are stored here.
		/// </summary>
		private System.Collections.Generic.Dictionary<System.String, TFormat> _PayloadTypeLookup = new System.Collections.Generic.Dictionary<System.String, TFormat>();
		private System.Object _PayloadTypeLookupLock = new System.Object();
		/// <summary>
		/// A plain object used only as the lock for the Values scans below, despite its name.
		/// </summary>
		private System.Object _EquivalenceLookup = new System.Object();

		/// <summary>
		/// Returns null both when the key is absent and on a hit to a null value, so a null result
		/// can't tell those apart.
		/// </summary>
		internal TFormat GetByPayloadType(System.String payloadType)
		{
			TFormat result = null;

			lock (_PayloadTypeLookupLock)
			{
				if (_PayloadTypeLookup.TryGetValue(payloadType, out result))
				{
					return result;
				}
			}

			return null;
		}
		private void CachePayloadType(System.String payloadType, TFormat format)
		{
			lock (_PayloadTypeLookupLock)
			{
				_PayloadTypeLookup[payloadType] = format;
			}
		}
		private void UncachePayloadType(System.String payloadType)
		{
			lock (_PayloadTypeLookupLock)
			{
				_PayloadTypeLookup.Remove(payloadType);
			}
		}

		public System.Boolean HasEquivalent(TFormat format)
		{
			lock (_EquivalenceLookup)
			{
				foreach (var value in Values)
				{
					if (value.IsEquivalent(format))
					{
						return true;
					}
				}
			}

			return false;
		}
		public System.Boolean HasCompatible(TFormat format)
		{
			lock (_EquivalenceLookup)
			{
				foreach (var value in Values)
				{
					if (value.IsCompatible(format))
					{
						return true;
					}
				}
			}

			return false;
		}

		public TFormat GetEquivalent(TFormat format)
		{
			lock (_EquivalenceLookup)
			{
				foreach (var value in Values)
				{
					if (value.IsEquivalent(format))
					{
						return value;
					}
				}
			}

			return null;
		}
		/// <summary>
		/// Calls IsCompatible on the argument with each stored format. HasCompatible calls it on
		/// the stored format with the argument instead.
		/// </summary>
		public TFormat GetCompatible(TFormat format)
		{
			lock (_EquivalenceLookup)
			{
				foreach (var value in Values)
				{
					if (format.IsCompatible(value))
					{
						return value;
					}
				}
			}

			return null;
		}
		/// <summary>
		/// Collects matches into a fresh collection from CreateCollection and returns its Values,
		/// so an absence of matches yields whatever that collection holds when empty.
		/// </summary>
		public TFormat[] GetCompatibles(TFormat format)
		{
			var result = CreateCollection();

			lock (_EquivalenceLookup)
			{
				foreach (var value in Values)
				{
					if (format.IsCompatible(value))
					{
						result.Add(value);
					}
				}
			}

			return result.Values;
		}
		public TFormat GetEquivalent(TFormat format, System.Boolean ignoreIsPacketized)
		{
			lock (_EquivalenceLookup)
			{
				foreach (var value in Values)
				{
					if (value.IsEquivalent(format, ignoreIsPacketized))
					{
						return value;
					}
				}
			}

			return null;
		}

		/// <summary>
		/// A later format with the same registered payload type overwrites the cached entry, so
		/// lookups return the most recently added one.
		/// </summary>
		protected override void AddSuccess(TFormat value)
		{
			base.AddSuccess(value);

			if (value.RegisteredPayloadType >= 0)
			{
				CachePayloadType(value.RegisteredPayloadType.ToString(), value);
			}
		}
		protected override void RemoveSuccess(TFormat value)
		{
			base.RemoveSuccess(value);

			if (value.RegisteredPayloadType >= 0)
			{
				UncachePayloadType(value.RegisteredPayloadType.ToString());
			}
		}
	}
}
