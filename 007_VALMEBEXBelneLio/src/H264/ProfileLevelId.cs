/*
 * Holds an H.264 profile-level-id as three bytes: profile_idc, a constraint-flag byte wrapped in
 * ProfileIop, and level_idc. It can be parsed from one six-character hex string or from separate
 * four- and two-character parts. ToString renders the bytes back to six hex characters. Profile
 * and Level are slices of that string, and GetMaxEncoding chooses its limits by matching on Level.
 */
using System;
using System.Text;

namespace VALMEBEX.BelneLio.H264
{
	public class ProfileLevelId
	{
		/// <summary>
		/// Resolves to the bytes 0x42 (66), 0xE0 and 0x1F (31).
		/// </summary>
		public static ProfileLevelId Default
		{
			get { return ProfileLevelId.ConstrainedBaselineLevel31; }
		}

		/// <summary>
		/// Each preset getter builds a new instance. Callers can therefore change the public
		/// setters without affecting later reads of the same preset.
		/// </summary>
		public static ProfileLevelId BaselineLevel10
		{
			get { return new ProfileLevelId(VALMEBEX.BelneLio.H264.ProfileIdc.Baseline, 0, 10); }
		}

		public static ProfileLevelId BaselineLevel31
		{
			get { return new ProfileLevelId(VALMEBEX.BelneLio.H264.ProfileIdc.Baseline, 0, 31); }
		}

		public static ProfileLevelId ConstrainedBaselineLevel10
		{
			// 0xE0 sets the three high bits of the constraint byte, and that byte is the only
			// difference from the plain Baseline presets.
			get { return new ProfileLevelId(VALMEBEX.BelneLio.H264.ProfileIdc.Baseline, 0xE0, 10); }
		}

		public static ProfileLevelId ConstrainedBaselineLevel31
		{
			get { return new ProfileLevelId(VALMEBEX.BelneLio.H264.ProfileIdc.Baseline, 0xE0, 31); }
		}

		public static ProfileLevelId MainLevel50
		{
			get { return new ProfileLevelId(VALMEBEX.BelneLio.H264.ProfileIdc.Main, 0, 50); }
		}

		public static ProfileLevelId HighLevel50
		{
			get { return new ProfileLevelId(VALMEBEX.BelneLio.H264.ProfileIdc.High, 0, 50); }
		}

		public int ProfileIdc { get; set; }
		public ProfileIop ProfileIop { get; set; }
		public int LevelIdc { get; set; }

		/// <summary>
		/// ProfileIop stays null here, so ToString, Profile, Level and GetMaxEncoding throw until
		/// ProfileIop is assigned.
		/// </summary>
		public ProfileLevelId()
		{
		}

		/// <summary>
		/// The profile is two bytes in hex, profile_idc then the constraint byte, for example
		/// "42e0". The level is one byte, for example "1f".
		/// </summary>
		public ProfileLevelId(string profile, string level)
		{
			if (profile == null)
			{
				throw new System.Exception("Cannot initialize with null profile.");
			}
			if (level == null)
			{
				throw new System.Exception("Cannot initialize with null level.");
			}
			// Only the lengths are checked here. Whether the characters are valid hex is left to
			// BitAssistant.GetHexBytes.
			if (profile.Length != 4)
			{
				throw new System.Exception(string.Format("Invalid profile. (Length was {0} and should be 4.)", profile.Length.ToString()));
			}
			if (level.Length != 2)
			{
				throw new System.Exception(string.Format("Invalid level. (Length was {0} and should be 2.)", level.Length.ToString()));
			}

			var profileBuffer = BitAssistant.GetHexBytes(profile);
			var levelBuffer = BitAssistant.GetHexBytes(level);
			ProfileIdc = profileBuffer[0];
			ProfileIop = new ProfileIop(profileBuffer[1]);
			LevelIdc = levelBuffer[0];
		}

		public ProfileLevelId(string profileLevelId)
		{
			if (profileLevelId == null)
			{
				throw new System.Exception("Cannot initialize with null profile level ID.");
			}
			if (profileLevelId.Length != 6)
			{
				throw new System.Exception(string.Format("Invalid profile level ID. (Length was {0} and should be 6.)", profileLevelId.Length.ToString()));
			}

			// The string is split into three two-character pairs. For example, "42e01f" gives
			// ProfileIdc 66, a constraint byte of 0xE0 and LevelIdc 31.
			var profileIdcBuffer = BitAssistant.GetHexBytes(profileLevelId.Substring(0, 2));
			var profileIopBuffer = BitAssistant.GetHexBytes(profileLevelId.Substring(2, 2));
			var levelIdcBuffer = BitAssistant.GetHexBytes(profileLevelId.Substring(4, 2));
			ProfileIdc = profileIdcBuffer[0];
			ProfileIop = new ProfileIop(profileIopBuffer[0]);
			LevelIdc = levelIdcBuffer[0];
		}

		public ProfileLevelId(int profileIdc, int profileIop, int levelIdc)
		{
			ProfileIdc = profileIdc;
			// The cast keeps only the low byte of profileIop. ProfileIdc and LevelIdc are stored
			// whole, but ToString casts them to bytes, so values above 255 wrap when rendered.
			ProfileIop = new ProfileIop((byte)profileIop);
			LevelIdc = levelIdc;
		}

		public override string ToString()
		{
			// This always yields three bytes, which is what Profile and Level rely on when they
			// take characters 0–3 and 4–5.
			return BitAssistant.GetHexString(new byte[] { (byte)ProfileIdc, (byte)ProfileIop.DataBuffer.Read8(0), (byte)LevelIdc });
		}

		/// <summary>
		/// Gets the profile.
		/// </summary>
		public string Profile
		{
			// The first four hex characters are profile_idc followed by the constraint byte.
			get { return ToString().Substring(0, 4); }
		}

		/// <summary>
		/// Gets the level.
		/// </summary>
		public string Level
		{
			// The last two hex characters are level_idc. For example, level 31 gives "1f".
			get { return ToString().Substring(4, 2); }
		}

		/// <summary>
		/// Gets the max encoding.
		/// </summary>
		public EncodingInfo GetMaxEncoding()
		{
			// Each branch calls Level, and so ToString, again. The match ignores case because the
			// hex letter case comes from GetHexString. The keys are level_idc in hex, for example
			// "0a" is 10 and "33" is 51.
			if (Level.Equals("0a", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 64, FrameRate = 15, Size = new Size(176, 144) };
			}
			else if (Level.Equals("0b", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 192, FrameRate = 7.5, Size = new Size(352, 288) };
			}
			else if (Level.Equals("0c", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 384, FrameRate = 15.2, Size = new Size(352, 288) };
			}
			else if (Level.Equals("0d", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 768, FrameRate = 30, Size = new Size(352, 288) };
			}
			else if (Level.Equals("14", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 2000, FrameRate = 30, Size = new Size(352, 288) };
			}
			else if (Level.Equals("15", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 4000, FrameRate = 25, Size = new Size(352, 576) };
			}
			else if (Level.Equals("16", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 4000, FrameRate = 12.5, Size = new Size(720, 576) };
			}
			else if (Level.Equals("1e", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 10000, FrameRate = 25, Size = new Size(720, 576) };
			}
			else if (Level.Equals("1f", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 14000, FrameRate = 30, Size = new Size(1280, 720) };
			}
			else if (Level.Equals("20", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 20000, FrameRate = 42.2, Size = new Size(1280, 1024) };
			}
			else if (Level.Equals("28", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 20000, FrameRate = 30, Size = new Size(2048, 1024) };
			}
			else if (Level.Equals("29", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 50000, FrameRate = 30, Size = new Size(2048, 1024) };
			}
			else if (Level.Equals("2a", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 50000, FrameRate = 60, Size = new Size(2048, 1080) };
			}
			else if (Level.Equals("32", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 135000, FrameRate = 26.7, Size = new Size(3672, 1536) };
			}
			else if (Level.Equals("33", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 240000, FrameRate = 26.7, Size = new Size(4096, 2304) };
			}
			else if (Level.Equals("34", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 240000, FrameRate = 56.3, Size = new Size(4096, 2304) };
			}
			else if (Level.Equals("3c", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 240000, FrameRate = 30.2, Size = new Size(8192, 4320) };
			}
			else if (Level.Equals("3d", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 480000, FrameRate = 60.4, Size = new Size(8192, 4320) };
			}
			else if (Level.Equals("3e", StringComparison.OrdinalIgnoreCase))
			{
				return new EncodingInfo() { Bitrate = 800000, FrameRate = 120.9, Size = new Size(8192, 4320) };
			}
			// Any level not listed above, such as 0x09 or 0x3f, gets the same values as "0a".
			return new EncodingInfo() { Bitrate = 64, FrameRate = 15, Size = new Size(176, 144) };
		}
	}
}
