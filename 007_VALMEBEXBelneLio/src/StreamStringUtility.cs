/*
 * Turns StreamType and StreamState values into display strings and throws on any value it has no
 * case for.
 */
using System;

namespace VALMEBEX.BelneLio
{
    internal static class StreamStringUtility
    {
        /// <summary>
        /// Type names come from the capitalized strings in CommonConstants. Only Audio, Video,
        /// Application, Message and Text are handled.
        /// </summary>
        public static string StringifyStreamType(StreamType streamType)
        {
            if (streamType == StreamType.Audio) return CommonConstants.ObtainAudioStringCapitalized();
            if (streamType == StreamType.Video) return CommonConstants.ObtainVideoStringCapitalized();
            if (streamType == StreamType.Application) return CommonConstants.ObtainApplicationStringCapitalized();
            if (streamType == StreamType.Message) return CommonConstants.ObtainMessageStringCapitalized();
            if (streamType == StreamType.Text) return CommonConstants.ObtainTextStringCapitalized();

            // Any other type value, such as one cast from an undefined integer, ends here.
            throw new Exception(string.Format("Unknown stream type: {0}", streamType.ToString()));
        }

        /// <summary>
        /// State names are literal and match the enum member names. Eight states are handled, and
        /// the order of checks does not matter because each one returns on an exact match.
        /// </summary>
        public static string StringifyStreamState(StreamState streamState)
        {
            if (streamState == StreamState.New) return "New";
            if (streamState == StreamState.Connected) return "Connected";
            if (streamState == StreamState.Connecting) return "Connecting";
            if (streamState == StreamState.Initializing) return "Initializing";
            if (streamState == StreamState.Closing) return "Closing";
            if (streamState == StreamState.Closed) return "Closed";
            if (streamState == StreamState.Failed) return "Failed";
            if (streamState == StreamState.Failing) return "Failing";

            throw new Exception(string.Format("Unknown stream state: {0}", streamState.ToString()));
        }
    }
}
