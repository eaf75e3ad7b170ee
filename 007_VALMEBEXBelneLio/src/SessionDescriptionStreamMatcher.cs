/*
 * Keeps two views of stream positions, one for local (internal) streams and one for the offerer's
 * SDP media sections, and maps between them. Each side is also grouped by type, so the nth audio,
 * video or data stream of either side can be found by its position. Two parallel arrays translate
 * a full stream index to the other side's. Reset makes both arrays the identity mapping and
 * SetMatchingIndexes overrides single pairs. The Populate methods fill the per-type lists, which
 * only Reset empties.
 */
using System;
using System.Collections.Generic;
using VALMEBEX.BelneLio.Sdp;

namespace VALMEBEX.BelneLio
{
	internal class SessionDescriptionStreamMatcher<TStream> where TStream : StreamBase
	{
		# region IStreamMatcherStreamIndexes Members

		#region IStreamMatcher Members

		/// <summary>
		/// Offerer lists hold SDP media indexes grouped by type, in order of appearance.
		/// </summary>
		private List<int> _OffererAudioStreamIndex = new List<int>();

        private List<int> _OffererVideoStreamIndex = new List<int>();

        private List<int> _OffererDataStreamIndex = new List<int>();

		/// <summary>
		/// Internal lists hold positions in the local stream list, grouped by type.
		/// </summary>
		private List<int> _InternalAudioStreamIndex = new List<int>();

		private List<int> _InternalVideoStreamIndex = new List<int>();

		private List<int> _InternalDataStreamIndex = new List<int>();

		public SessionDescriptionStreamMatcher(int numStreams)
		{
			Reset(numStreams);
		}

		/// <summary>
		/// Rebuilds at the current size, which the constructor has already set through
		/// Reset(numStreams).
		/// </summary>
		public void Reset()
		{
			Reset(_OffererStreamIndexByInternalIndex.Length);
		}

		/// <summary>
		/// Identity mapping: for 3 streams both arrays become [0,1,2], so index i maps to i until
		/// SetMatchingIndexes changes it.
		/// </summary>
		public void Reset(int numStreams)
		{
			_OffererAudioStreamIndex.Clear();
			_OffererVideoStreamIndex.Clear();
			_OffererDataStreamIndex.Clear();
			_OffererStreamIndexByInternalIndex = new int[numStreams];

			_InternalAudioStreamIndex.Clear();
			_InternalVideoStreamIndex.Clear();
			_InternalDataStreamIndex.Clear();
			_InternalStreamIndexByOfferIndex = new int[numStreams];
			for (int i = 0; i < numStreams; i++)
			{
				_OffererStreamIndexByInternalIndex[i] = i;
				_InternalStreamIndexByOfferIndex[i] = i;
			}
		}

        /// <summary>
        /// Entries are appended, so a second call without Reset adds the streams again. The first
        /// stream that is not audio, video or application returns an Error, and entries added
        /// before it remain.
        /// </summary>
        internal Error PopulateInternalStreamTypeIndexes(List<TStream> streams)
        {
            for (int i = 0; i < streams.Count; i++)
            {
                StreamType type = streams[i].Type;
                if (type == StreamType.Audio)
                {
                    _InternalAudioStreamIndex.Add(i);
                }
                else if (type == StreamType.Video)
                {
                    _InternalVideoStreamIndex.Add(i);
                }
                else if (type == StreamType.Application)
                {
                    _InternalDataStreamIndex.Add(i);
                }
                else
                {
                    return new Error(ErrorCode.ConnectionInvalidArchitecture,
                            new Exception(String.Format("Sdp offer contains a stream of type {0}. Processing of such streams is not currently supported.", type.ToString())));
                }
            }

            return null;
        }

		internal Error PopulateOffererStreamTypeIndexes(MediaDescription[] sdpMediaDescriptions)
		{
			for (int i = 0; i < sdpMediaDescriptions.Length; i++)
			{
                StreamType type = Sdp.MediaType.ToStreamType(sdpMediaDescriptions[i].Media.MediaType);
				if (type == StreamType.Audio)
				{
					_OffererAudioStreamIndex.Add(i);
				}
				else if (type == StreamType.Video)
				{
					_OffererVideoStreamIndex.Add(i);
				}
                else if (type == StreamType.Application)
                {
                    _OffererDataStreamIndex.Add(i);
                }
                else
				{
					return new Error(ErrorCode.ConnectionInvalidArchitecture,
							new Exception(String.Format("Sdp offer contains a stream of type {0}. Processing of such streams is not currently supported.", type.ToString())));
				}
			}
			return null;
		}

		/// <summary>
		/// Turns "nth stream of this type" into an SDP media index. Example: sections audio, video,
		/// audio give the audio list [0,2], so (Audio, 1) returns 2. An index past the list throws
		/// ArgumentOutOfRangeException, and other types return -1.
		/// </summary>
		internal int GetOffererStreamMediaIndexForStream(StreamType type, int indexInType)
		{
			if (type == StreamType.Audio)
			{
				return _OffererAudioStreamIndex[indexInType];
			}
			else if (type == StreamType.Video)
			{
				return _OffererVideoStreamIndex[indexInType];
			}
            else if (type == StreamType.Application)
            {
                return _OffererDataStreamIndex[indexInType];
            }
            return -1;
		}

		internal int GetInternalStreamMediaIndexForStream(StreamType type, int indexInType)
		{
			if (type == StreamType.Audio)
			{
				return _InternalAudioStreamIndex[indexInType];
			}
			else if (type == StreamType.Video)
			{
				return _InternalVideoStreamIndex[indexInType];
			}
			else if (type == StreamType.Application)
			{
				return _InternalDataStreamIndex[indexInType];
			}
			return -1;
		}

		private int[] _OffererStreamIndexByInternalIndex;
		private int[] _InternalStreamIndexByOfferIndex;

		/// <summary>
		/// Returns -1 when the index is at or beyond the count last given to Reset.
		/// </summary>
		public int GetOffererStreamIndexFor(int internalStreamIndex)
		{
			if (_OffererStreamIndexByInternalIndex.Length > internalStreamIndex)
			{
				return _OffererStreamIndexByInternalIndex[internalStreamIndex];
			}

			return -1;
		}

		public int GetInternalStreamIndexFor(int oferrerStreamIndex)
		{
			if (_InternalStreamIndexByOfferIndex.Length > oferrerStreamIndex)
			{
				return _InternalStreamIndexByOfferIndex[oferrerStreamIndex];
			}

			return -1;
		}

		/// <summary>
		/// Writes both directions so the two arrays stay inverse for this pair. Only the internal
		/// index is range-checked, and one at or past the count throws.
		/// </summary>
		public void SetMatchingIndexes(int internalStreamIndex, int offererStreamIndex)
		{
			if (_OffererStreamIndexByInternalIndex.Length > internalStreamIndex)
			{
				_OffererStreamIndexByInternalIndex[internalStreamIndex] = offererStreamIndex;
				_InternalStreamIndexByOfferIndex[offererStreamIndex] = internalStreamIndex;
			}
			else
			{
				throw new Exception(String.Format("Cannot set offerer stream index for the internal stream index {0}. Number of streams exceeded.", internalStreamIndex.ToString()));
			}
		}
		#endregion
		#endregion
	}
}
