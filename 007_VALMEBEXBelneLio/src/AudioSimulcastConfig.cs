/*
 * Builds the audio encodings for simulcast. When simulcast is disabled it returns one default
 * encoding; otherwise it returns up to EncodingCount encodings whose bitrates halve from a clamped
 * reference.
 */
using VALMEBEX.BelneLio.Opus;
using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    internal class AudioSimulcastConfig : SimulcastConfig
    {
        public AudioSimulcastConfig(int encodingCount, int preferredBitrate)
            : base(encodingCount, preferredBitrate)
        { }

        internal AudioEncodingConfig[] GetEncodingConfigs()
        {
            var encodingConfigs = new List<AudioEncodingConfig>();

            if (Disabled)
            {
                encodingConfigs.Add(new AudioEncodingConfig());
            }
            else
            {
                var format = new Format();

                // PreferredBitrate is clamped into the Opus format's bitrate range before any
                // halving.
                var referenceBitrate = MathAssistant.Min(MathAssistant.Max(format.MinBitrate, PreferredBitrate), format.MaxBitrate);
                for (var i = 0; i < EncodingCount; i++)
                {
                    // Encoding i gets the reference divided by 2^i, rounded up, so a reference of
                    // 50 with three encodings gives 50, 25 and 13.
                    var bitrateMultiplier = 1.0d / MathAssistant.Pow(2.0d, i);
                    var encodingConfig = new AudioEncodingConfig
                    {
                        Bitrate = (int)MathAssistant.Ceil(referenceBitrate * bitrateMultiplier)
                    };

                    // Encodings below the format minimum are dropped, so fewer than EncodingCount
                    // may be returned.
                    if (encodingConfig.Bitrate >= format.MinBitrate)
                    {
                        encodingConfigs.Add(encodingConfig);
                    }
                }
            }

            return encodingConfigs.ToArray();
        }
    }
}
