/*
 * Immutable bundle of audio settings (sample rate, channel count) and video settings (width,
 * height, frames per second), set once in the constructor and only readable afterwards.
 */
namespace LSWrapperLibrary
{
    public class AVConfig
    {
        public AVConfig(int sampleRate, int channelCount, int width, int height, int fps)
        {
            SampleRate = sampleRate;
            ChannelCount = channelCount;
            Width = width;
            Height = height;
            Fps = fps;
        }

        public int SampleRate { get; private set; }
        public int ChannelCount { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Fps { get; private set; }
    }
}
