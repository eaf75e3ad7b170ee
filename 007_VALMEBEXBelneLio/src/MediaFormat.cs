/*
 * Describes a media format by name, clock rate, packetization mode, profile, level and tier, and
 * compares or merges two such descriptions. The self-referencing type parameter lets Clone,
 * IsEquivalent and IsCompatible work with the concrete subtype, which supplies CreateInstance,
 * Parameters and the profile and level hooks. IsEquivalent requires every descriptive field to
 * match exactly, while IsCompatible lets a null profile, level or tier on either side match
 * anything and passes mismatched profiles and strict levels to overridable checks.
 * UpdateToCompatible then merges another format's profile, level, strictness and tier into this
 * one.
 */
using System;

namespace VALMEBEX.BelneLio
{
	public abstract class MediaFormat<TFormat> where TFormat : MediaFormat<TFormat>
	{
		private string _Name;
		private string _PacketizationMode;

		public static string RedName { get { return "red"; } }
		public static string UlpFecName { get { return "ulpfec"; } }
		public string Name
		{
			get
			{
				return _Name;
			}
			set
			{
				if (value == null)
				{
					throw new System.Exception("Name cannot be null.");
				}
				_Name = value;
			}
		}
		public System.Int32 ClockRate { get; set; }
		public System.Boolean IsPacketized { get; set; }
		/// <summary>
		/// Returns the stored mode only while IsPacketized is true; assigning a mode does not set
		/// IsPacketized, so a mode set on an unpacketized format reads back as null.
		/// </summary>
		public String PacketizationMode
		{
			get
			{
				if (IsPacketized)
				{
					return _PacketizationMode;
				}
				else
				{
					return null;
				}
			}

			set
			{
				_PacketizationMode = value;
			}
		}
		/// <summary>
		/// The format profile. If null, no profile or all profiles are supported.
		/// </summary>
		public String Profile { get; set; }
		/// <summary>
		/// The format level. If null, no level or all levels are supported.
		/// </summary>
		public String Level { get; set; }
		/// <summary>
		/// The format tier. If null, no tier or all tiers are supported.
		/// </summary>
		public String Tier { get; set; }
		/// <summary>
		/// Determines whether the format level operates in a strict fashion. Strict behavior requres that the local level not exceed the remote level, and that the local level not be lower than the remote level.
		/// </summary>
		public System.Boolean LevelIsStrict { get; set; }
		public Boolean IsEncrypted { get; set; }
		public Boolean IsInjected { get; set; }
		public abstract System.String Parameters
		{
			get;
		}
		public abstract System.Boolean IsCompressed
		{
			get;
		}
		public abstract FormatInfo Info
		{
			get;
		}
		public Boolean IsFixedBitrate { get; protected set; }
		public String FullName
		{
			get
			{
				// Name stays null when the protected parameterless constructor is used and Name is
				// never assigned afterwards.
				if (Name == null)
				{
					throw new System.Exception("Name cannot be null.");
				}

				var parameters = Parameters;

				// With Name "abc" and ClockRate 90000, empty parameters give "abc/90000" and
				// parameters "2" give "abc/90000/2".
				if (String.IsNullOrEmpty(parameters))
				{
					return String.Format("{0}/{1}", Name, ClockRate.ToString());
				}
				else
				{
					return String.Format("{0}/{1}/{2}", Name, ClockRate.ToString(), parameters);
				}
			}
		}
		internal System.Int32 RegisteredPayloadType { get; set; }
		public System.Int32 StaticPayloadType { get; protected set; }
		public virtual System.Int32 MinBitrate
		{
			get { return -1; }
		}
		public virtual System.Int32 MaxBitrate
		{
			get { return -1; }
		}

		protected MediaFormat()
		{
			Initialize();
		}
		public MediaFormat(System.String name, System.Int32 clockRate)
		{
			Initialize();
			// The Name setter throws here when name is null.
			Initialize(name, clockRate, null, null, null, null);
		}
		public MediaFormat(System.String name, System.Int32 clockRate, System.String profile, System.String level)
		{
			Initialize();
			Initialize(name, clockRate, profile, level, null, null);
		}
		public MediaFormat(System.String name, System.Int32 clockRate, System.String packetizationMode)
		{
			Initialize();
			Initialize(name, clockRate, null, null, packetizationMode, null);
		}
		public MediaFormat(System.String name, System.Int32 clockRate, System.String profile, System.String level, System.String packetizationMode)
		{
			Initialize();
			Initialize(name, clockRate, profile, level, packetizationMode, null);
		}
		public MediaFormat(System.String name, System.Int32 clockRate, System.String profile, System.String level, System.String packetizationMode, System.String tier)
		{
			Initialize();
			Initialize(name, clockRate, profile, level, packetizationMode, tier);
		}

		/// <summary>
		/// Runs in every constructor, so both payload type numbers start at -1 rather than the
		/// default 0.
		/// </summary>
		private void Initialize()
		{
			RegisteredPayloadType = -1;
			StaticPayloadType = -1;
		}
		private void Initialize(System.String name, System.Int32 clockRate, System.String profile, System.String level, System.String packetizationMode, System.String tier)
		{
			Name = name;
			ClockRate = clockRate;
			Profile = profile;
			Level = level;
			PacketizationMode = packetizationMode;
			Tier = tier;

			// A null mode leaves IsPacketized false; an empty string still marks the format as
			// packetized.
			if (packetizationMode != null)
			{
				IsPacketized = true;
			}
		}

		public virtual TFormat Clone()
		{
			var clone = CreateInstance();

			clone.Name = Name;
			clone.ClockRate = ClockRate;
			clone.IsPacketized = IsPacketized;
			// IsPacketized is copied first because the getter yields null for an unpacketized
			// source, so only a visible mode is carried to the clone.
			clone.PacketizationMode = PacketizationMode;
			clone.Profile = Profile;
			clone.Level = Level;
			clone.LevelIsStrict = LevelIsStrict;
			clone.Tier = Tier;
			clone.IsEncrypted = IsEncrypted;
			clone.IsInjected = IsInjected;
			clone.RegisteredPayloadType = RegisteredPayloadType;
			clone.StaticPayloadType = StaticPayloadType;
			clone.IsFixedBitrate = IsFixedBitrate;

			return clone;
		}
		protected abstract TFormat CreateInstance();
		public Boolean IsEquivalent(TFormat format)
		{
			return IsEquivalent(format, false);
		}
		/// <summary>
		/// Checks fields in order and returns false at the first mismatch; a null profile, level or
		/// tier matches only another null.
		/// </summary>
		public virtual Boolean IsEquivalent(TFormat format, System.Boolean ignoreIsPacketized)
		{
			if (format == null)
			{
				return false;
			}

			// Throws NullReferenceException if this format's Name is null, since Equals is called
			// on it.
			if (!Name.Equals(format.Name, System.StringComparison.InvariantCultureIgnoreCase))
			{
				return false;
			}
			if (ClockRate != format.ClockRate)
			{
				return false;
			}

			// When ignoreIsPacketized is true, both the packetized flag and the mode are skipped.
			if (!ignoreIsPacketized)
			{
				if (IsPacketized != format.IsPacketized)
				{
					return false;
				}

				// The string operator compares mode values case-sensitively, unlike the other
				// string fields here.
				if (PacketizationMode != format.PacketizationMode)
				{
					return false;
				}
			}

			if (Profile == null)
			{
				if (format.Profile != null)
				{
					return false;
				}
			}
			else
			{
				if (!Profile.Equals(format.Profile, System.StringComparison.InvariantCultureIgnoreCase))
				{
					return false;
				}
			}
			if (Level == null)
			{
				if (format.Level != null)
				{
					return false;
				}
			}
			else
			{
				if (!Level.Equals(format.Level, System.StringComparison.InvariantCultureIgnoreCase))
				{
					return false;
				}
			}
			if (Tier == null)
			{
				if (format.Tier != null)
				{
					return false;
				}
			}
			else
			{
				if (!Tier.Equals(format.Tier, System.StringComparison.InvariantCultureIgnoreCase))
				{
					return false;
				}
			}

			return true;
		}
		/// <summary>
		/// Looser than IsEquivalent: name, clock rate and packetization must still match exactly,
		/// but profile, level and tier are only checked when both sides set them.
		/// </summary>
		public virtual Boolean IsCompatible(TFormat format)
		{
			if (format == null)
			{
				return false;
			}

			if (!Name.Equals(format.Name, System.StringComparison.InvariantCultureIgnoreCase))
			{
				return false;
			}
			if (ClockRate != format.ClockRate)
			{
				return false;
			}
			if (IsPacketized != format.IsPacketized)
			{
				return false;
			}
			if (PacketizationMode != format.PacketizationMode)
			{
				return false;
			}

			// Differing profiles fall back to IsProfileCompatible, which rejects by default.
			if (Profile != null && format.Profile != null)
			{
				if (!Profile.Equals(format.Profile, System.StringComparison.InvariantCultureIgnoreCase))
				{
					if (!IsProfileCompatible(format.Profile))
					{
						return false;
					}
				}
			}
			if (Level != null && format.Level != null)
			{
				// A level mismatch blocks compatibility only when this format is strict; for
				// example, levels "a" and "b" are compatible when LevelIsStrict is false.
				if (LevelIsStrict)
				{
					if (!Level.Equals(format.Level, System.StringComparison.InvariantCultureIgnoreCase))
					{
						if (!IsLevelCompatible(format.Level))
						{
							return false;
						}
					}
				}
			}
			if (Tier != null && format.Tier != null)
			{
				if (!Tier.Equals(format.Tier, System.StringComparison.InvariantCultureIgnoreCase))
				{
					return false;
				}
			}

			return true;
		}
		/// <summary>
		/// Default hooks treat any differing value as incompatible; subclasses override them to
		/// accept related values.
		/// </summary>
		protected virtual System.Boolean IsProfileCompatible(System.String profile)
		{
			return false;
		}
		protected virtual System.Boolean IsLevelCompatible(System.String level)
		{
			return false;
		}

		/// <summary>
		/// UpdateLevelToCompatible reads LevelIsStrict before UpdateLevelIsStrictToCompatible can
		/// set it to true, so swapping these calls would change which level branch runs.
		/// </summary>
		internal void UpdateToCompatible(TFormat format)
		{
			UpdateProfileToCompatible(format);
			UpdateLevelToCompatible(format);
			UpdateLevelIsStrictToCompatible(format);
			UpdateTierToCompatible(format);
		}
		protected virtual void UpdateProfileToCompatible(TFormat format)
		{
			if (format.Profile != null)
			{
				Profile = format.Profile;
			}
		}
		/// <summary>
		/// A null level in format leaves this one unchanged, a null local level takes format's
		/// level, a strict local level is kept, a strict level in format replaces the local one,
		/// and otherwise GetMinLevel picks between the two.
		/// </summary>
		protected virtual void UpdateLevelToCompatible(TFormat format)
		{
			if (format.Level != null)
			{
				if (Level == null)
				{
					Level = format.Level;
				}
				else
				{
					if (LevelIsStrict)
					{
					}
					else
					{
						if (format.LevelIsStrict)
						{
							Level = format.Level;
						}
						else
						{
							Level = GetMinLevel(Level, format.Level);
						}
					}
				}
			}
		}
		/// <summary>
		/// Strictness can only be turned on here, never cleared.
		/// </summary>
		protected virtual void UpdateLevelIsStrictToCompatible(TFormat format)
		{
			if (format.LevelIsStrict)
			{
				LevelIsStrict = true;
			}
		}
		protected virtual void UpdateTierToCompatible(TFormat format)
		{
			if (format.Tier != null)
			{
				Tier = format.Tier;
			}
		}

		/// <summary>
		/// Both defaults return level1, so without an override the merge keeps the current level.
		/// </summary>
		protected virtual System.String GetMinLevel(System.String level1, System.String level2)
		{
			return level1;
		}
		protected virtual System.String GetMaxLevel(System.String level1, System.String level2)
		{
			return level1;
		}

		/// <summary>
		/// For example, a packetized format with mode "1" and profile "x" gives "abc/90000
		/// (Packetization Mode 1; Profile x)"; with none of those fields set, only FullName is
		/// returned.
		/// </summary>
		public override System.String ToString()
		{
			var builder = new System.Text.StringBuilder();

			builder.Append(FullName);

			var list = new System.Collections.Generic.List<System.String>();

			if (PacketizationMode != null)
			{
				list.Add(string.Format("Packetization Mode {0}", PacketizationMode));
			}

			if (Profile != null)
			{
				list.Add(string.Format("Profile {0}", Profile));
			}
			if (Level != null)
			{
				list.Add(string.Format("Level {0}", Level));
			}
			if (Tier != null)
			{
				list.Add(string.Format("Tier {0}", Tier));
			}
			if (list.Count > 0)
			{
				builder.Append(" (");
				builder.Append(string.Join("; ", list.ToArray()));
				builder.Append(")");
			}

			return builder.ToString();
		}
	}
}
