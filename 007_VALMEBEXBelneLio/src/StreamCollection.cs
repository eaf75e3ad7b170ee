using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
	/// <summary>A collection of streams.</summary>
	public class StreamCollection : Collection<Stream, StreamCollection> {
		/// <summary>Gets the stream from the collection with the specified type. Returns null if no stream with the specified type is found.</summary>
		public T GetByType<T>(StreamType type) where T : Stream {
			foreach (var stream in this.Values) {
				if (stream.Type == type) {
					// The first match in Values order wins; the cast throws InvalidCastException
					// when that stream is not a T.
					return (T)stream;
				}
			}
			return null;
		}

        /// <summary>Gets all streams from the collection with the specified type.</summary>
        public List<T> GetManyByType<T>(StreamType type) where T : Stream {
            var streams = new List<T>();
            foreach (var stream in this.Values) {
                if (stream.Type == type) {
                    // A matching stream that is not a T throws here, so no partial list is
                    // returned.
                    streams.Add((T)stream);
                }
            }
            return streams;
        }

		protected override Stream[] ArrayFromList(List<Stream> list) {
			return list.ToArray();
		}

		protected override StreamCollection CreateCollection() {
			return new StreamCollection();
		}
	}
}
