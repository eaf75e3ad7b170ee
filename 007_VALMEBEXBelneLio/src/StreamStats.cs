using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// The base of stream stats (media and data streams): the stream type and its transport.
    /// </summary>
    public abstract class StreamStats : BaseStats
    {
        /// <summary>
        /// Gets the stream type.
        /// </summary>
        public StreamType Type { get; internal set; }

        /// <summary>
        /// Gets the stats of the transport carrying the stream.
        /// </summary>
        public TransportStats Transport { get; internal set; }

        /// <summary>
        /// Gets whether the active candidate pair goes through a relay (either side's candidate is relayed).
        /// </summary>
        public bool IsRelayed
        {
            // Relayed if either side's active candidate is relayed. A candidate that is not found
            // counts as not relayed.
            get
            {
                var local = GetActiveCandidate(true);
                var remote = GetActiveCandidate(false);
                return (local != null && local.IsRelayed) || (remote != null && remote.IsRelayed);
            }
        }

        /// <summary>
        /// Gets whether the active candidate pair uses a reflexive address (and no relay).
        /// </summary>
        public bool IsReflexive
        {
            get
            {
                // A relay takes precedence: a pair with one relayed and one reflexive candidate
                // reports relayed only. IsRelayed and IsReflexive are therefore never both true.
                if (IsRelayed)
                {
                    return false;
                }
                var local = GetActiveCandidate(true);
                var remote = GetActiveCandidate(false);
                return (local != null && local.IsReflexive) || (remote != null && remote.IsReflexive);
            }
        }

        /// <summary>
        /// Gets whether the active candidate pair joins two host candidates.
        /// </summary>
        public bool IsHost
        {
            get
            {
                var local = GetActiveCandidate(true);
                var remote = GetActiveCandidate(false);
                // Unlike the other two checks, this needs both candidates found and both host; one
                // missing side gives false.
                return local != null && remote != null && local.IsHost && remote.IsHost;
            }
        }

        /// <summary>
        /// Returns null when there is no transport, no active pair, no candidate id, or no
        /// candidate list, or when nothing matches. The first candidate with a matching id wins.
        /// </summary>
        private CandidateStats GetActiveCandidate(bool local)
        {
            var transport = Transport;
            if (transport == null || transport.ActiveCandidatePair == null)
            {
                return null;
            }
            var id = local ? transport.ActiveCandidatePair.LocalCandidateId : transport.ActiveCandidatePair.RemoteCandidateId;
            var candidates = local ? transport.LocalCandidates : transport.RemoteCandidates;
            if (id == null || candidates == null)
            {
                return null;
            }
            foreach (var candidate in candidates)
            {
                if (candidate != null && candidate.Id == id)
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Serializes the properties to a JSON object.
        /// </summary>
        protected override void SerializeProperties(Dictionary<string, string> jsonObject)
        {
            base.SerializeProperties(jsonObject);
            // Written as the lower-cased enum name. DeserializeProperties reads it back with a
            // case-insensitive parse.
            jsonObject["type"] = JsonSerializer.SerializeString(Type.ToString().ToLowerInvariant());
            if (Transport != null)
            {
                jsonObject["transport"] = TransportStats.ToJson(Transport);
            }
        }

        /// <summary>
        /// Deserializes a property from JSON.
        /// </summary>
        protected override void DeserializeProperties(string key, string valueJson)
        {
            base.DeserializeProperties(key, valueJson);
            switch (key)
            {
                case "type":
                    StreamType type;
                    // A type name that does not parse leaves Type at its current value instead of
                    // failing.
                    if (Enum.TryParse(JsonSerializer.DeserializeString(valueJson), true, out type))
                    {
                        Type = type;
                    }
                    break;
                case "transport":
                    Transport = TransportStats.FromJson(valueJson);
                    break;
            }
        }
    }
}
