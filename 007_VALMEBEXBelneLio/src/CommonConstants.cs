/*
 * Supplies fixed media and stream type names through static methods, so every caller gets the same
 * literal. Each name comes in a lower-case form, and all but data also come in a capitalized form.
 * The methods take no input, keep no state and can be called in any order.
 */
namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Media and stream names shared by SDP and the stream classes.
	/// </summary>
	public static class CommonConstants
	{
		public static string ObtainApplicationString()
		{
			return "application";
		}

		public static string ObtainApplicationStringCapitalized()
		{
			return "Application";
		}

		public static string ObtainAudioString()
		{
			return "audio";
		}

		public static string ObtainAudioStringCapitalized()
		{
			return "Audio";
		}

		public static string ObtainDataString()
		{
			return "data";
		}

		public static string ObtainMessageString()
		{
			return "message";
		}

		public static string ObtainMessageStringCapitalized()
		{
			return "Message";
		}

		public static string ObtainTextString()
		{
			return "text";
		}

		public static string ObtainTextStringCapitalized()
		{
			return "Text";
		}

		public static string ObtainVideoString()
		{
			return "video";
		}

		public static string ObtainVideoStringCapitalized()
		{
			return "Video";
		}
	}
}
