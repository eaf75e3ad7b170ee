using System;
using System.Collections.Generic;


namespace VALMEBEX.BelneLio {
  /// <summary>
  /// A data buffer in a canonical format.
  /// </summary>
  public class AudioBuffer : MediaBuffer<AudioFormat, AudioBuffer> {
    /// <summary>
    /// Set by Mute or by deserialization, and reported through IsMuted.
    /// </summary>
    private bool _IsMuted;

    /// <summary>
    /// Gets the gain applied to the buffer.
    /// </summary>
    public double Gain {
      get {
        return _Gain;
      }
      internal set {
        _Gain = value;
      }
    }

    /// <summary>
    /// Starts at 1 and is multiplied by every gain applied, so it records the total scaling of the
    /// samples.
    /// </summary>
    private double _Gain = 1;

    /// <summary>
    /// Used by CreateInstance and FromJson. It skips InitBuffer, so the byte order of the data
    /// buffers is not adjusted.
    /// </summary>
    protected AudioBuffer() { }

    /// <summary>
    /// Creates a new audio buffer.
    /// </summary>
    /// <param name="dataBuffer">The data buffer.</param>
    /// <param name="format">The format.</param>
    public AudioBuffer(DataBuffer dataBuffer, AudioFormat format)
      : base(dataBuffer, format) {
      InitBuffer();
    }

    /// <summary>
    /// Creates a new audio buffer.
    /// </summary>
    /// <param name="dataBuffers">The data buffers.</param>
    /// <param name="format">The format.</param>
    public AudioBuffer(DataBuffer[] dataBuffers, AudioFormat format)
      : base(dataBuffers, format) {
      InitBuffer();
    }

    /// <summary>
    /// Afterwards every data buffer uses the format's byte order. A mismatch is only logged, never
    /// rejected.
    /// </summary>
    private void InitBuffer() {
      foreach (var dataBuffer in DataBuffers) {
        if (Format.LittleEndian && !dataBuffer.LittleEndian) {
          Log.Warn(string.Format("Format ({0}) requires little endian, but data buffer is big endian. Will switch data buffer to little endian.", Format.FullName));
        }
        if (!Format.LittleEndian && dataBuffer.LittleEndian) {
          Log.Warn(string.Format("Format ({0}) requires big endian, but data buffer is little endian. Will switch data buffer to big endian.", Format.FullName));
        }
        dataBuffer.LittleEndian = Format.LittleEndian;
      }
    }

    /// <summary>
    /// Applies gain to the buffer. Remember to calculate the resultant correction factor 
    /// using the gain property when adding this buffer to another mixed buffer.
    /// </summary>
    /// <param name="gain">The amount of gain to apply to the buffer.</param>
    public void ApplyGain(double gain) {
      // Samples are read as signed 16-bit values, two bytes apart.
      if (IsPcm) {
        // A gain of 1 leaves both the samples and Gain untouched.
        if (gain != 1) {
          foreach (var dataBuffer in DataBuffers) {
            for (var j = 0; j < dataBuffer.Length; j += 2) {
              var value = (double)dataBuffer.Read16Signed(j);
              value *= gain;
              // Clamping saturates instead of letting the short cast wrap: 20000 × 2 = 40000
              // becomes 32767. The cast also truncates toward zero, so 1.7 becomes 1.
              if (value > 32767) {
                value = 32767;
              }
              if (value < -32768) {
                value = -32768;
              }
              dataBuffer.Write16((short)value, j);
            }
          }
          // Gains compound: 0.5 then 2 leaves Gain at 1, though samples clipped along the way stay
          // clipped.
          _Gain *= gain;
        }
      } else {
        throw new Exception("Only PCM audio buffers can have their gain adjusted.");
      }
    }

    /// <summary>
    /// Indicates whether this buffer has a PCM format.
    /// </summary>
    public bool IsPcm {
      get {
        var format = Format;
        return format != null && format.IsPcm;
      }
    }

    /// <summary>
    /// Indicates whether this buffer has a PCMU format.
    /// </summary>
    public bool IsPcmu {
      get {
        var format = Format;
        return format != null && format.IsPcmu;
      }
    }

    /// <summary>
    /// Indicates whether this buffer has a PCMA format.
    /// </summary>
    public bool IsPcma {
      get {
        var format = Format;
        return format != null && format.IsPcma;
      }
    }

    /// <summary>
    /// Indicates whether this buffer has an Opus format.
    /// </summary>
    public bool IsOpus {
      get {
        var format = Format;
        return format != null && format.IsOpus;
      }
    }

    /// <summary>
    /// Indicates whether this buffer has an L16 format.
    /// </summary>
    public bool IsL16 {
      get {
        var format = Format;
        return format != null && format.IsL16;
      }
    }

    /// <summary>
    /// Indicates whether this buffer has a DTMF format.
    /// </summary>
    public bool IsDtmf {
      get {
        var format = Format;
        return format != null && format.IsDtmf;
      }
    }

    /// <summary>
    /// Calculates the volume level for this buffer, where 0 is silence and 1, or 100%, 
    /// is the loudest sound the format supports. Only valid for PCM.
    /// </summary>
    /// <returns></returns>
    public double CalculateLevel() {
      // Square root of the mean squared sample, after FloatFromShort, taken across all data
      // buffers together.
      if (Format.IsPcm) {
        double sumsq = 0;
        int count = 0;
        foreach (var dataBuffer in DataBuffers) {
          // Each sample is two bytes, so a 960-byte buffer adds 480 samples.
          count += dataBuffer.Length / 2;
          for (var i = 0; i < dataBuffer.Length; i += 2) {
            var sample = (Int16)dataBuffer.Read16Signed(i);
            // we're not calculating RMS, so don't auto-correct for gain
            sumsq += MathAssistant.Pow(SoundUtility.FloatFromShort(sample), 2);
          }
        }
        return MathAssistant.Sqrt(sumsq / count);
      } else {
        throw new Exception("Only PCM audio buffers can have their level calculated.");
      }
    }

    public bool GeneratedByPlc {
      get;
      set;
    }

    public override Boolean IsMuted {
      get { return _IsMuted; }
    }

    internal void SetIsMuted(Boolean value) {
      _IsMuted = value;
    }

    /// <summary>
    /// An already muted buffer returns true without touching its data. A non-PCM buffer returns
    /// false and stays unmuted.
    /// </summary>
    public override bool Mute() {
      if (!_IsMuted) {
        if (Format.IsPcm) {
          // we can't set the length to 0.
          // if we want to have muting in the future that tricks the audio mixer,
          // then we would need to create a new buffer in the frame, which would
          // be quite inefficient. for now, simply set all the data to 0.
          foreach (var buffer in DataBuffers) {
            buffer.Set(0);
          }
        } else {
          return false;
        }
        _IsMuted = true;
      }
      return true;
    }

    /// <summary>
    /// Supplies a bare instance without running InitBuffer.
    /// </summary>
    protected override AudioBuffer CreateInstance() {
      return new AudioBuffer();
    }

    /// <summary>
    /// Makes a carbon copy of the buffer.
    /// </summary>
    /// <returns></returns>
    public override AudioBuffer Clone() {
      // Gain and mute state are declared here, so they are copied after base.Clone.
      var clone = base.Clone();
      clone._Gain = _Gain;
      clone._IsMuted = _IsMuted;
      return clone;
    }

    /// <summary>
    /// Calculates the minimum length required for a buffer to contain the specified duration of audio.
    /// </summary>
    /// <param name="duration">The duration.</param>
    /// <param name="config"></param>
    public static int GetMinimumBufferLength(int duration, AudioConfig config) {
      return GetMinimumBufferLength(duration, config.ClockRate, config.ChannelCount);
    }

    /// <summary>
    /// Calculates the minimum length required for a buffer to contain the specified duration of audio.
    /// </summary>
    /// <param name="duration">The duration.</param>
    /// <param name="clockRate">The clock rate.</param>
    /// <param name="channelCount">The channel count.</param>
    public static int GetMinimumBufferLength(int duration, int clockRate, int channelCount) {
      return SoundUtility.CalculateDataLength(duration, clockRate, channelCount);
    }

    /// <summary>
    /// Creates an audio buffer containing silence.
    /// </summary>
    /// <param name="duration">The duration.</param>
    /// <param name="config">The configuration.</param>
    public static AudioBuffer CreateSilence(int duration, AudioConfig config) {
      return CreateSilence(duration, config.ClockRate, config.ChannelCount);
    }

    /// <summary>
    /// Creates an audio buffer containing silence.
    /// </summary>
    /// <param name="duration">The duration.</param>
    /// <param name="clockRate">The clock rate.</param>
    /// <param name="channelCount">The channel count.</param>
    /// <returns></returns>
    public static AudioBuffer CreateSilence(int duration, int clockRate, int channelCount) {
      // Length comes from GetMinimumBufferLength. The format is PCM at the given clock rate and
      // channel count.
      return new AudioBuffer(
        DataBuffer.Allocate(GetMinimumBufferLength(duration, clockRate, channelCount), true),
        new Pcm.Format(clockRate, channelCount)
      );
    }

    /// <summary>
    /// Creates an audio buffer containing a sound of a given duration and configuration.
    /// </summary>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="duration">The duration.</param>
    /// <param name="config">The configuration.</param>
    public static AudioBuffer CreateSound(long timestamp, int duration, AudioConfig config) {
      return CreateSound(timestamp, duration, config.ClockRate, config.ChannelCount);
    }

    /// <summary>
    /// Creates an audio buffer containing a sound of a given duration and configuration.
    /// </summary>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="duration">The duration.</param>
    /// <param name="clockRate">The clock rate.</param>
    /// <param name="channelCount">The channel count.</param>
    public static AudioBuffer CreateSound(long timestamp, int duration, int clockRate, int channelCount) {
      // The default tone is 440 Hz.
      return CreateSound(timestamp, duration, clockRate, channelCount, 440.0f);
    }

    /// <summary>
    /// Creates an audio buffer containing a sound of a given duration, configuration
    /// and frequency in Hertz.
    /// </summary>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="duration">The duration.</param>
    /// <param name="config">The configuration.</param>
    /// <param name="frequency">The frequency in Hertz.</param>
    public static AudioBuffer CreateSound(long timestamp, int duration, AudioConfig config, float frequency) {
      return CreateSound(timestamp, duration, config.ClockRate, config.ChannelCount, frequency);
    }

    /// <summary>
    /// Creates an audio buffer containing a sound of a given duration, configuration
    /// and frequency in Hertz.
    /// </summary>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="duration">The duration.</param>
    /// <param name="clockRate">The clock rate.</param>
    /// <param name="channelCount">The channel count.</param>
    /// <param name="frequency">The frequency in Hertz.</param>
    /// <returns></returns>
    public static AudioBuffer CreateSound(long timestamp, int duration, int clockRate, int channelCount, float frequency) {
      // The default amplitude of 16384 is about half of 16-bit full scale.
      return CreateSound(timestamp, duration, clockRate, channelCount, frequency, 16384);
    }

    /// <summary>
    /// Creates an audio buffer containing a sound of a given duration, configuration,
    /// frequency in Hertz, and amplitude.
    /// </summary>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="duration">The duration.</param>
    /// <param name="config">The configuration.</param>
    /// <param name="frequency">The frequency in Hertz.</param>
    /// <param name="amplitude">The amplitude.</param>
    public static AudioBuffer CreateSound(long timestamp, int duration, AudioConfig config, float frequency, int amplitude) {
      return CreateSound(timestamp, duration, config.ClockRate, config.ChannelCount, frequency, amplitude);
    }

    /// <summary>
    /// Creates an audio buffer containing a sound of a given duration, configuration,
    /// frequency in Hertz, and amplitude.
    /// </summary>
    /// <param name="timestamp">The timestamp.</param>
    /// <param name="duration">The duration.</param>
    /// <param name="clockRate">The clock rate.</param>
    /// <param name="channelCount">The channel count.</param>
    /// <param name="frequency">The frequency in Hertz.</param>
    /// <param name="amplitude">The amplitude.</param>
    public static AudioBuffer CreateSound(long timestamp, int duration, int clockRate, int channelCount, float frequency, int amplitude) {
      // Phase advance per sample, in radians: 440 Hz at 48000 Hz gives about 0.0576.
      var delta = 2 * MathAssistant.Pi * frequency / clockRate;
      // Integer samples per channel: 48000 Hz for 20 ms gives 960.
      var sampleCount = (clockRate * duration) / 1000;
      var buffer = DataBuffer.Allocate(GetMinimumBufferLength(duration, clockRate, channelCount), true);
      var sampleIndex = 0;
      for (int i = 0; i < sampleCount; i++) {
        // Phase derives from the timestamp, so a call with the timestamp advanced by sampleCount
        // continues the wave without a jump.
        var sample = (short)(amplitude * MathAssistant.Sin(delta * timestamp));
        timestamp++;
        // The counter restarts from zero once it reaches Int64.MaxValue.
        if (timestamp >= Int64.MaxValue) {
          timestamp = 0;
        }
        // Each sample is written once per channel, interleaved: 960 samples in stereo fill 3840
        // bytes.
        for (int j = 0; j < channelCount; j++) {
          buffer.Write16(sample, sampleIndex);
          sampleIndex += 2;
        }
      }
      return new AudioBuffer(buffer, new Pcm.Format(clockRate, channelCount));
    }

    /// <summary>
    /// Serializes this instance to JSON.
    /// </summary>
    public string ToJson() {
      return ToJson(this);
    }

    /// <summary>
    /// Serializes an instance to JSON.
    /// </summary>
    /// <param name="audioBuffer">The audio buffer.</param>
    public static string ToJson(AudioBuffer audioBuffer) {
      // JSON keys are gain, isMuted, dataBuffers and format.
      return JsonSerializer.SerializeObject<AudioBuffer>(audioBuffer, (obj, jsonObject) => {
        jsonObject["gain"] = JsonSerializer.SerializeDouble(audioBuffer.Gain);
        jsonObject["isMuted"] = JsonSerializer.SerializeBoolean(audioBuffer.IsMuted);
        jsonObject["dataBuffers"] = DataBuffer.ToJsonArray(audioBuffer.DataBuffers);
        jsonObject["format"] = AudioFormat.ToJson(audioBuffer.Format);
      });
    }

    /// <summary>
    /// Deserializes an instance from JSON.
    /// </summary>
    /// <param name="audioBufferJson">The JSON.</param>
    public static AudioBuffer FromJson(string audioBufferJson) {
      // Unrecognized keys are ignored. Mute state is restored as a flag only; the data is kept as
      // serialized.
      return JsonSerializer.DeserializeObject<AudioBuffer>(audioBufferJson, () => new AudioBuffer(), (audioBuffer, name, valueJson) => {
        if (name == "gain") {
          audioBuffer.Gain = JsonSerializer.DeserializeDouble(valueJson).Value;
        } else if (name == "isMuted") {
          audioBuffer.SetIsMuted(JsonSerializer.DeserializeBoolean(valueJson).Value);
        } else if (name == "dataBuffers") {
          audioBuffer.DataBuffers = DataBuffer.FromJsonArray(valueJson);
        } else if (name == "format") {
          audioBuffer.Format = AudioFormat.FromJson(valueJson);
        }
      });
    }

    /// <summary>
    /// Serializes an array of instances to JSON.
    /// </summary>
    /// <param name="audioBuffers">The audio buffers.</param>
    public static string ToJsonArray(AudioBuffer[] audioBuffers) {
      return JsonSerializer.SerializeObjectArray<AudioBuffer>(audioBuffers, ToJson);
    }

    /// <summary>
    /// Deserializes an array of instances from JSON.
    /// </summary>
    /// <param name="audioBuffersJson">The JSON.</param>
    public static AudioBuffer[] FromJsonArray(string audioBuffersJson) {
      List<AudioBuffer> audioBuffers = JsonSerializer.DeserializeObjectArray<AudioBuffer>(audioBuffersJson, FromJson);
      // A null result from the array parser stays null rather than becoming an empty array.
      if (audioBuffers == null) {
        return null;
      }
      return audioBuffers.ToArray();
    }
  }
}
