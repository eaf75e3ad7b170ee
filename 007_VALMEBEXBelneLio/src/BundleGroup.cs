using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio {
    /// <summary>
    /// The way of bundling which streams together.
    /// </summary>
    internal class BundleGroup {

        /// <summary>
        /// Whether the first stream is considered "bundle-only".
        /// </summary>
        public bool BundleOnly { get; set; }

        /// <summary>
        /// The tagged section with the bundle-level attribute groups
        /// with the keyword "BUNDLE" which contains the sections
        /// that are bundled.
        /// </summary>
        public Stream TaggedMSection { get; set; }

        /// <summary>
        /// Streams' identifiers.
        /// </summary>
        public string[] MediaStreamIdentifiers {
            // Follows the Streams order, so the tagged section's identifier comes first when one
            // is set.
            get {
                string[] identifiers = new string[Streams.Length];
                for (int i = 0; i < Streams.Length; ++i) {
                    identifiers[i] = Streams[i].MediaStreamIdentification;
                }
                return identifiers;
            }
        }

        internal CoreTransport CoreTransport {
            get {
                // Without a tagged section the group has no transport.
                if (TaggedMSection != null) {
                    return TaggedMSection.CoreTransportRtp;
                }
                return null;
            }
        }

        /// <summary>
        /// Streams fo this bundle.
        /// </summary>
        public Stream[] Streams {
            get {
                var taggedMSection = TaggedMSection;
                if (TaggedMSection == null) {
                    // Returns a copy in insertion order, so changing it never alters the group.
                    return _Streams.ToArray();
                } else {
                    // The length assumes exactly one added stream shares the tagged section's Id,
                    // which is skipped below.
                    var bundleStreams = new Stream[_Streams.Count];
                    // By putting the tagged section first in the array
                    // it should lead to the lowest values of Mid.
                    // This is because when there is a new section with Mid value
                    // that is less than the first value in the bundle group,
                    // we should assign the bundle group to it as that is the group's representative.
                    bundleStreams[0] = taggedMSection;
                    var count = 1;
                    foreach (var stream in _Streams) {
                        if (stream.Id != taggedMSection.Id) {
                            bundleStreams[count] = stream;
                            count++;
                        }
                    }
                    return bundleStreams;
                }
            }
        }

        private List<Stream> _Streams = new List<Stream>();

        /// <summary>
        /// Adds a stream to this group.
        /// </summary>
        public void Add(Stream stream) {
            _Streams.Add(stream);
        }

        /// <summary>
        /// Removes a stream from this group.
        /// </summary>
        public bool Remove(Stream stream) {
            var id = stream.MediaStreamIdentification;
            return Remove(id);
        }

        /// <summary>
        /// Removes a stream from this group.
        /// </summary>
        public bool Remove(string id) {
            // Removing the tagged section also clears the tag.
            if (TaggedMSection != null && TaggedMSection.MediaStreamIdentification == id) {
                TaggedMSection = null;
            }

            Stream stream = null;
            // The loop does not stop at the first match, so with duplicate identifiers the last
            // one is removed.
            foreach (var bundledStream in _Streams) {
                if (bundledStream.MediaStreamIdentification == id) {
                    stream = bundledStream;
                }
            }

            // False when no added stream has the identifier, though the tag may already be
            // cleared.
            return stream != null && _Streams.Remove(stream);
        }
    }
}
