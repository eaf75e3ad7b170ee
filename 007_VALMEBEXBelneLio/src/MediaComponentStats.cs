using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The base of media sender and receiver stats: RTP stream identity, codec, track and feedback counts.
    /// </summary>
    public abstract class MediaComponentStats : BaseStats
    {
        /// <summary>
        /// Gets or sets the synchronization source.
        /// </summary>
        public long SynchronizationSource { get; set; }

        /// <summary>
        /// Gets or sets the RTP stream identifier.
        /// </summary>
        public string RtpStreamId { get; set; }

        /// <summary>
        /// Gets or sets the repaired RTP stream identifier.
        /// </summary>
        public string RepairedRtpStreamId { get; set; }

        /// <summary>
        /// Gets or sets the codec stats.
        /// </summary>
        public CodecStats Codec { get; set; }

        /// <summary>
        /// Gets or sets the track stats.
        /// </summary>
        public MediaTrackStats Track { get; set; }

        /// <summary>
        /// Gets or sets the number of generic NACKs.
        /// </summary>
        public long NackCount { get; set; }

        /// <summary>
        /// Gets or sets the number of picture loss indications.
        /// </summary>
        public long PliCount { get; set; }

        /// <summary>
        /// Gets or sets the number of full intra requests.
        /// </summary>
        public long FirCount { get; set; }

        /// <summary>
        /// Gets or sets the number of layer refresh requests.
        /// </summary>
        public long LrrCount { get; set; }

        /// <summary>
        /// Gets or sets the number of slice loss indications.
        /// </summary>
        public long SliCount { get; set; }

        /// <summary>
        /// Gets or sets the round-trip time in milliseconds (-1 if unknown).
        /// </summary>
        public int RoundTripTime { get; set; }

        /// <summary>
        /// Creates stats.
        /// </summary>
        protected MediaComponentStats()
        {
            // -1 marks an unknown round trip; GetRating treats any value of 0 or less as no
            // network delay.
            RoundTripTime = -1;
        }

        /// <summary>
        /// Gets the quality (0 to 1) of the media, as measured on the track.
        /// </summary>
        /// <param name="audio">Whether the media is audio.</param>
        public double GetMediaQuality(bool audio)
        {
            var track = Track;
            // Without track stats the media quality is taken as full, 1.0.
            return track == null ? 1.0 : track.GetMediaQuality(audio);
        }

        /// <summary>
        /// Gets the transmission rating (R, 0 to 93.2) of a network path with the simplified E-model of ITU-T G.107:
        /// delay impairment from the one-way delay (half the round trip, plus twice the jitter, plus 10 ms of processing)
        /// and loss impairment of 2.5 per percent of packets lost.
        /// </summary>
        /// <param name="lossFraction">The fraction (0 to 1) of packets lost.</param>
        /// <param name="roundTripTime">The round-trip time in milliseconds (negative if unknown).</param>
        /// <param name="jitter">The jitter in milliseconds.</param>
        protected static double GetRating(double lossFraction, int roundTripTime, double jitter)
        {
            // A round trip of 0 or less and negative jitter count as 0, so latency is at least 10.
            // For example, RTT 100 and jitter 5 give 50 + 10 + 10 = 70.
            var latency = (roundTripTime > 0 ? roundTripTime / 2.0 : 0.0) + 2.0 * (jitter > 0 ? jitter : 0.0) + 10.0;
            // Both branches give 4 at 160 ms (160/40 and 40/10), so the impairment is continuous.
            // At 70 ms it is 1.75.
            var delayImpairment = latency < 160.0 ? latency / 40.0 : (latency - 120.0) / 10.0;
            // The loss fraction is clamped to 0..1. For example, 0.01 gives 2.5 and total loss
            // gives 250.
            var lossImpairment = MathAssistant.Min(MathAssistant.Max(lossFraction, 0.0), 1.0) * 100.0 * 2.5;
            // Example: 93.2 - 1.75 - 2.5 = 88.95. With no delay data, the minimum latency of 10
            // still costs 0.25, so the best reachable rating is 92.95.
            return MathAssistant.Min(MathAssistant.Max(93.2 - delayImpairment - lossImpairment, 0.0), 93.2);
        }

        /// <summary>
        /// Gets the network quality (0 to 1) of a transmission rating.
        /// </summary>
        protected static double GetQuality(double rating)
        {
            // Not clamped: a rating from GetRating maps into 0..1, for example 88.95 / 93.2 ≈
            // 0.954.
            return rating / 93.2;
        }

        /// <summary>
        /// Gets the mean opinion score estimate (1 to 4.5) of a transmission rating.
        /// </summary>
        protected static double GetScore(double rating)
        {
            // A rating of 0 or less gives the floor score of 1 directly.
            if (rating <= 0)
            {
                return 1.0;
            }
            // For R = 88.95: 1 + 3.113 + 0.000007 × 88.95 × 28.95 × 11.05 ≈ 4.31. The result is
            // then clamped to 1..4.5.
            var score = 1.0 + 0.035 * rating + 0.000007 * rating * (rating - 60.0) * (100.0 - rating);
            return MathAssistant.Min(MathAssistant.Max(score, 1.0), 4.5);
        }

        /// <summary>
        /// Determines whether the fields of this instance equal those of another.
        /// </summary>
        protected bool IsComponentEquivalent(MediaComponentStats instance)
        {
            // Codec and Track are equal when both are null, or when they are equivalent.
            return instance != null &&
                instance.Id == Id &&
                instance.SynchronizationSource == SynchronizationSource &&
                instance.RtpStreamId == RtpStreamId &&
                instance.RepairedRtpStreamId == RepairedRtpStreamId &&
                (instance.Codec == null ? Codec == null : instance.Codec.IsEquivalent(Codec)) &&
                (instance.Track == null ? Track == null : instance.Track.IsEquivalent(Track)) &&
                instance.NackCount == NackCount &&
                instance.PliCount == PliCount &&
                instance.FirCount == FirCount &&
                instance.LrrCount == LrrCount &&
                instance.SliCount == SliCount &&
                instance.RoundTripTime == RoundTripTime;
        }

        /// <summary>
        /// Serializes the properties to a JSON object.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
            jsonObject["synchronizationSource"] = JsonSerializer.SerializeLong(SynchronizationSource);
            // Null strings are left out, so a round trip keeps them null. Counts and round-trip
            // time are always written.
            if (RtpStreamId != null)
            {
                jsonObject["rtpStreamId"] = JsonSerializer.SerializeString(RtpStreamId);
            }
            if (RepairedRtpStreamId != null)
            {
                jsonObject["repairedRtpStreamId"] = JsonSerializer.SerializeString(RepairedRtpStreamId);
            }
            if (Codec != null)
            {
                jsonObject["codec"] = CodecStats.ToJson(Codec);
            }
            if (Track != null)
            {
                jsonObject["track"] = MediaTrackStats.ToJson(Track);
            }
            jsonObject["nackCount"] = JsonSerializer.SerializeLong(NackCount);
            jsonObject["pliCount"] = JsonSerializer.SerializeLong(PliCount);
            jsonObject["firCount"] = JsonSerializer.SerializeLong(FirCount);
            jsonObject["lrrCount"] = JsonSerializer.SerializeLong(LrrCount);
            jsonObject["sliCount"] = JsonSerializer.SerializeLong(SliCount);
            jsonObject["roundTripTime"] = JsonSerializer.SerializeInteger(RoundTripTime);
        }

        /// <summary>
        /// Deserializes a property from JSON.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            // Keys not listed below are left to the base class and otherwise ignored.
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "synchronizationSource":
                    // A null result makes .Value throw, here and for every count below.
                    SynchronizationSource = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "rtpStreamId":
                    RtpStreamId = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "repairedRtpStreamId":
                    RepairedRtpStreamId = JsonSerializer.DeserializeString(valueJson);
                    break;
                case "codec":
                    Codec = CodecStats.FromJson(valueJson);
                    break;
                case "track":
                    Track = MediaTrackStats.FromJson(valueJson);
                    break;
                case "nackCount":
                    NackCount = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "pliCount":
                    PliCount = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "firCount":
                    FirCount = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "lrrCount":
                    LrrCount = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "sliCount":
                    SliCount = JsonSerializer.DeserializeLong(valueJson).Value;
                    break;
                case "roundTripTime":
                    RoundTripTime = JsonSerializer.DeserializeInteger(valueJson).Value;
                    break;
            }
        }
    }
}
