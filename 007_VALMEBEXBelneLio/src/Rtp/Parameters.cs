/*
 * Keeps an RTP session's local and remote synchronization sources, its local contributing sources
 * and a table from payload type to format. Each synchronization source sits at one index shared by
 * four parallel arrays: source, stream id, repaired stream id and initial bandwidth estimate.
 * There is one such set for remote sources and one for local sources. Adds and removes build new
 * arrays under a per-set lock, while the Update methods overwrite slots in place, and the Get and
 * Has methods take no lock. Formats are kept both in a payload-type registry and in the negotiated
 * collection passed to the constructor.
 */
using System;

namespace VALMEBEX.BelneLio.Rtp
{
	internal class Parameters<TFormat, TFormatCollection> : IParameters, IFormatParameters<TFormat>
		where TFormat : MediaFormat<TFormat> where TFormatCollection : MediaFormatCollection<TFormat, TFormatCollection>
	{
		public string CanonicalName { get; set; }

		/// <summary>
		/// Index i here lines up with index i in RemoteRtpStreamIds, RemoteRepairedRtpStreamIds and
		/// InitialReceiveBandwidthEstimates; every add and remove changes all four together under
		/// the remote lock.
		/// </summary>
		public long[] RemoteSynchronizationSources { get; private set; }

		public string[] RemoteRtpStreamIds { get; private set; }

		public string[] RemoteRepairedRtpStreamIds { get; private set; }		

		public int[] InitialReceiveBandwidthEstimates { get; private set; }		

		/// <summary>
		/// Index i here lines up with index i in LocalRtpStreamIds, LocalRepairedRtpStreamIds and
		/// InitialSendBandwidthEstimates, kept in step under the local lock.
		/// </summary>
		public long[] LocalSynchronizationSources { get; private set; }

		public string[] LocalRtpStreamIds { get; private set; }

		public string[] LocalRepairedRtpStreamIds { get; private set; }

		/// <summary>
		/// A standalone list with no parallel arrays; it has its own lock and is never compared
		/// against the synchronization sources.
		/// </summary>
		public long[] LocalContributingSources { get; private set; }

		public int[] InitialSendBandwidthEstimates { get; private set; }

		public TFormat[] NegotiatedFormats {
			// Reads through to the collection that SetNegotiatedFormat fills.
			get { return _NegotiatedFormats.Values; }
		}

		public TFormat RedFormat { get; set; }

		public TFormat UlpFecFormat { get; set; }

		/// <summary>
		/// One lock per set, so the remote arrays, the local arrays and the contributing list can
		/// change concurrently with one another, while writes within one set are serialized.
		/// </summary>
		private object _RemoteSynchronizationSourcesLock = new object();
		private object _LocalSynchronizationSourcesLock = new object();
		private object _LocalContributingSourcesLock = new object();
		/// <summary>
		/// Maps payload type number to format; SetNegotiatedFormat keeps this and
		/// _NegotiatedFormats in step.
		/// </summary>
		private ManagedConcurrentDictionary<int, TFormat> _PayloadTypeRegistry;
		private TFormatCollection _NegotiatedFormats;

		public Parameters(TFormatCollection emptyFormatCollection)
		{
			// The given collection becomes the negotiated set and must start empty, since it is
			// filled only through SetNegotiatedFormat.
			if (emptyFormatCollection.Count != 0)
			{
				throw new Exception("Format collection must be empty.");
			}

			// Every list starts as an empty array rather than null, so the scans below work before
			// anything is added.
			RemoteSynchronizationSources = new long[0];
			RemoteRtpStreamIds = new string[0];
			RemoteRepairedRtpStreamIds = new string[0];
			InitialReceiveBandwidthEstimates = new int[0];
			LocalSynchronizationSources = new long[0];
			LocalRtpStreamIds = new string[0];
			LocalRepairedRtpStreamIds = new string[0];
			LocalContributingSources = new long[0];
			InitialSendBandwidthEstimates = new int[0];
			_PayloadTypeRegistry = new ManagedConcurrentDictionary<int, TFormat>();
			_NegotiatedFormats = emptyFormatCollection;
		}

		/// <summary>
		/// Finds the source's index by linear scan and returns the repaired id at that same index;
		/// null comes back both for an unknown source and for a source added with a null repaired
		/// id.
		/// </summary>
		public string GetRemoteRepairedRtpStreamId(long remoteSynchronizationSource)
		{
			for (int i = 0; i < RemoteSynchronizationSources.Length; i++)
			{
				if (RemoteSynchronizationSources[i] == remoteSynchronizationSource)
				{
					return RemoteRepairedRtpStreamIds[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Same index lookup as the remote overload, over the local arrays.
		/// </summary>
		public string GetLocalRepairedRtpStreamId(long localSynchronizationSource)
		{
			for (int i = 0; i < LocalSynchronizationSources.Length; i++)
			{
				if (LocalSynchronizationSources[i] == localSynchronizationSource)
				{
					return LocalRepairedRtpStreamIds[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Matches stream ids with string ==, which compares contents rather than references.
		/// </summary>
		public string GetRemoteRepairedRtpStreamId(string remoteRtpStreamId)
		{
			for (int i = 0; i < RemoteRtpStreamIds.Length; i++)
			{
				if (RemoteRtpStreamIds[i] == remoteRtpStreamId)
				{
					return RemoteRepairedRtpStreamIds[i];
				}
			}

			return null;
		}

		public string GetLocalRepairedRtpStreamId(string localRtpStreamId)
		{
			for (int i = 0; i < LocalRtpStreamIds.Length; i++)
			{
				if (LocalRtpStreamIds[i] == localRtpStreamId)
				{
					return LocalRepairedRtpStreamIds[i];
				}
			}

			return null;
		}

		/// <summary>
		/// Returns -1 for an unknown source; a source added with an estimate of -1 gives the same
		/// result.
		/// </summary>
		public int GetInitialReceiveBandwidthEstimate(long remoteSynchronizationSource)
		{
			for (int i = 0; i < RemoteSynchronizationSources.Length; i++)
			{
				if (RemoteSynchronizationSources[i] == remoteSynchronizationSource)
				{
					return InitialReceiveBandwidthEstimates[i];
				}
			}

			return -1;
		}

		/// <summary>
		/// Returns -1 when the local source is not in LocalSynchronizationSources.
		/// </summary>
		public int GetInitialSendBandwidthEstimate(long localSynchronizationSource)
		{
			for (int i = 0; i < LocalSynchronizationSources.Length; i++)
			{
				if (LocalSynchronizationSources[i] == localSynchronizationSource)
				{
					return InitialSendBandwidthEstimates[i];
				}
			}

			return -1;
		}

		public int GetInitialReceiveBandwidthEstimate(string remoteRtpStreamId)
		{
			for (int i = 0; i < RemoteRtpStreamIds.Length; i++)
			{
				if (RemoteRtpStreamIds[i] == remoteRtpStreamId)
				{
					return InitialReceiveBandwidthEstimates[i];
				}
			}

			return -1;
		}

		public int GetInitialSendBandwidthEstimate(string localRtpStreamId)
		{
			for (int i = 0; i < LocalRtpStreamIds.Length; i++)
			{
				if (LocalRtpStreamIds[i] == localRtpStreamId)
				{
					return InitialSendBandwidthEstimates[i];
				}
			}

			return -1;
		}

		public bool HasRemoteSynchronizationSource(long remoteSynchronizationSource)
		{
			// A negative value returns false without scanning.
			if (remoteSynchronizationSource < 0)
			{
				return false;
			}

			foreach (var value in RemoteSynchronizationSources)
			{
				if (value == remoteSynchronizationSource)
				{
					return true;
				}
			}

			return false;
		}

		public bool HasRemoteRtpStreamId(string remoteRtpStreamId)
		{
			// A null id always reports false, so the duplicate checks in the Add and Update
			// methods let any number of sources carry a null stream id.
			if (remoteRtpStreamId == null)
			{
				return false;
			}

			foreach (var value in RemoteRtpStreamIds)
			{
				if (value == remoteRtpStreamId)
				{
					return true;
				}
			}

			return false;
		}

		public bool HasRemoteRepairedRtpStreamId(string remoteRepairedRtpStreamId)
		{
			if (remoteRepairedRtpStreamId == null)
			{
				return false;
			}

			foreach (var value in RemoteRepairedRtpStreamIds)
			{
				if (value == remoteRepairedRtpStreamId)
				{
					return true;
				}
			}

			return false;
		}

		public bool HasLocalSynchronizationSource(long localSynchronizationSource)
		{
			// Unlike the remote check, there is no shortcut for negative values; every entry is
			// scanned.
			foreach (var value in LocalSynchronizationSources)
			{
				if (value == localSynchronizationSource)
				{
					return true;
				}
			}

			return false;
		}

		public bool HasLocalRtpStreamId(string localRtpStreamId)
		{
			if (localRtpStreamId == null)
			{
				return false;
			}

			foreach (var value in LocalRtpStreamIds)
			{
				if (value == localRtpStreamId)
				{
					return true;
				}
			}

			return false;
		}

		public bool HasLocalRepairedRtpStreamId(string localRepairedRtpStreamId)
		{
			if (localRepairedRtpStreamId == null)
			{
				return false;
			}

			foreach (var value in LocalRepairedRtpStreamIds)
			{
				if (value == localRepairedRtpStreamId)
				{
					return true;
				}
			}

			return false;
		}

		public bool HasLocalContributingSource(long localContributingSource)
		{
			foreach (var value in LocalContributingSources)
			{
				if (value == localContributingSource)
				{
					return true;
				}
			}

			return false;
		}

		public bool AddSynchronizationSource(long synchronizationSource, string rtpStreamId, string repairedRtpStreamId, int initialBandwidthEstimate, bool local)
		{
			// The estimate becomes the send estimate for a local source and the receive estimate
			// for a remote one.
			if (local)
			{
				return AddLocalSynchronizationSource(synchronizationSource, rtpStreamId, repairedRtpStreamId, initialBandwidthEstimate);
			}
			else
			{
				return AddRemoteSynchronizationSource(synchronizationSource, rtpStreamId, repairedRtpStreamId, initialBandwidthEstimate);
			}
		}

		public bool AddRemoteSynchronizationSource(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId, int initialReceiveBandwidthEstimate)
		{
			lock (_RemoteSynchronizationSourcesLock)
			{
				// All three duplicate checks run before any array is touched, so a rejected add
				// returns false and leaves the four arrays unchanged and aligned.
				if (HasRemoteSynchronizationSource(remoteSynchronizationSource))
				{
					return false;
				}

				if (HasRemoteRtpStreamId(remoteRtpStreamId))
				{
					return false;
				}

				if (HasRemoteRepairedRtpStreamId(remoteRepairedRtpStreamId))
				{
					return false;
				}

				// Each append places its value at the same last index in all four arrays; with two
				// sources already present, all four new values land at index 2.
				RemoteSynchronizationSources = AddLongValue(RemoteSynchronizationSources, remoteSynchronizationSource);
				RemoteRtpStreamIds = AddStringValue(RemoteRtpStreamIds, remoteRtpStreamId);
				RemoteRepairedRtpStreamIds = AddStringValue(RemoteRepairedRtpStreamIds, remoteRepairedRtpStreamId);
				InitialReceiveBandwidthEstimates = AddIntegerValue(InitialReceiveBandwidthEstimates, initialReceiveBandwidthEstimate);
				return true;
			}
		}

		public bool AddLocalSynchronizationSource(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId, int initialSendBandwidthEstimate)
		{
			lock (_LocalSynchronizationSourcesLock)
			{
				// Same three checks as the remote add, against the local arrays and under the
				// local lock.
				if (HasLocalSynchronizationSource(localSynchronizationSource))
				{
					return false;
				}

				if (HasLocalRtpStreamId(localRtpStreamId))
				{
					return false;
				}

				if (HasLocalRepairedRtpStreamId(localRepairedRtpStreamId))
				{
					return false;
				}

				LocalSynchronizationSources = AddLongValue(LocalSynchronizationSources, localSynchronizationSource);
				LocalRtpStreamIds = AddStringValue(LocalRtpStreamIds, localRtpStreamId);
				LocalRepairedRtpStreamIds = AddStringValue(LocalRepairedRtpStreamIds, localRepairedRtpStreamId);
				InitialSendBandwidthEstimates = AddIntegerValue(InitialSendBandwidthEstimates, initialSendBandwidthEstimate);
				return true;
			}
		}

		public bool AddLocalContributingSource(long localContributingSource)
		{
			lock (_LocalContributingSourcesLock)
			{
				// Only the contributing value itself is checked for a duplicate.
				if (HasLocalContributingSource(localContributingSource))
				{
					return false;
				}

				LocalContributingSources = AddLongValue(LocalContributingSources, localContributingSource);
				return true;
			}
		}

		public bool UpdateInitialReceiveBandwidthEstimate(long remoteSynchronizationSource, int initialReceiveBandwidthEstimate)
		{
			lock (_RemoteSynchronizationSourcesLock)
			{
				if (!HasRemoteSynchronizationSource(remoteSynchronizationSource))
				{
					return false;
				}

				// found it
				var index = GetLongValueIndex(RemoteSynchronizationSources, remoteSynchronizationSource);
				// An estimate of -1 leaves the stored value as is, yet the call still returns true
				// because the source exists; other values overwrite the current array in place, so
				// anyone holding that array sees the change.
				if (initialReceiveBandwidthEstimate != -1)
				{
					InitialReceiveBandwidthEstimates[index] = initialReceiveBandwidthEstimate;
				}
				return true;
			}
		}

		public bool UpdateInitialSendBandwidthEstimate(long localSynchronizationSource, int initialSendBandwidthEstimate)
		{
			lock (_LocalSynchronizationSourcesLock)
			{
				if (!HasLocalSynchronizationSource(localSynchronizationSource))
				{
					return false;
				}

				// found it
				var index = GetLongValueIndex(LocalSynchronizationSources, localSynchronizationSource);
				// An estimate of -1 leaves the stored send estimate unchanged; the call still
				// returns true.
				if (initialSendBandwidthEstimate != -1)
				{
					InitialSendBandwidthEstimates[index] = initialSendBandwidthEstimate;
				}
				return true;
			}
		}

		public bool UpdateInitialReceiveBandwidthEstimate(string remoteRtpStreamId, int initialReceiveBandwidthEstimate)
		{
			lock (_RemoteSynchronizationSourcesLock)
			{
				// The index is found through the stream id instead of the source; a null id finds
				// nothing and returns false.
				if (!HasRemoteRtpStreamId(remoteRtpStreamId))
				{
					return false;
				}

				// found it
				var index = GetStringValueIndex(RemoteRtpStreamIds, remoteRtpStreamId);
				if (initialReceiveBandwidthEstimate != -1)
				{
					InitialReceiveBandwidthEstimates[index] = initialReceiveBandwidthEstimate;
				}
				return true;
			}
		}

		public bool UpdateInitialSendBandwidthEstimate(string localRtpStreamId, int initialSendBandwidthEstimate)
		{
			lock (_LocalSynchronizationSourcesLock)
			{
				if (!HasLocalRtpStreamId(localRtpStreamId))
				{
					return false;
				}

				// found it
				var index = GetStringValueIndex(LocalRtpStreamIds, localRtpStreamId);
				if (initialSendBandwidthEstimate != -1)
				{
					InitialSendBandwidthEstimates[index] = initialSendBandwidthEstimate;
				}
				return true;
			}
		}

		public bool UpdateRemoteSynchronizationSource(long remoteSynchronizationSource, string remoteRtpStreamId, string remoteRepairedRtpStreamId)
		{
			lock (_RemoteSynchronizationSourcesLock)
			{
				if (!HasRemoteSynchronizationSource(remoteSynchronizationSource))
				{
					return false;
				}

				// The new ids must be absent from every source, this one included, so passing a
				// source's current id returns false; a null id passes this check.
				if (HasRemoteRtpStreamId(remoteRtpStreamId))
				{
					return false;
				}

				if (HasRemoteRepairedRtpStreamId(remoteRepairedRtpStreamId))
				{
					return false;
				}

				// found it
				var index = GetLongValueIndex(RemoteSynchronizationSources, remoteSynchronizationSource);
				// A null argument leaves its slot unchanged, so one id can be replaced without
				// touching the other.
				if (remoteRtpStreamId != null) RemoteRtpStreamIds[index] = remoteRtpStreamId;
				if (remoteRepairedRtpStreamId != null) RemoteRepairedRtpStreamIds[index] = remoteRepairedRtpStreamId;
				return true;
			}
		}

		public bool UpdateLocalSynchronizationSource(long localSynchronizationSource, string localRtpStreamId, string localRepairedRtpStreamId)
		{
			lock (_LocalSynchronizationSourcesLock)
			{
				if (!HasLocalSynchronizationSource(localSynchronizationSource))
				{
					return false;
				}

				// The same rule applies here as in the remote update: an id already held by any
				// local source, this one included, is refused.
				if (HasLocalRtpStreamId(localRtpStreamId))
				{
					return false;
				}

				if (HasLocalRepairedRtpStreamId(localRepairedRtpStreamId))
				{
					return false;
				}

				// found it
				var index = GetLongValueIndex(LocalSynchronizationSources, localSynchronizationSource);
				if (localRtpStreamId != null) LocalRtpStreamIds[index] = localRtpStreamId;
				if (localRepairedRtpStreamId != null) LocalRepairedRtpStreamIds[index] = localRepairedRtpStreamId;
				return true;
			}
		}

		public bool RemoveRemoteSynchronizationSource(long remoteSynchronizationSource)
		{
			lock (_RemoteSynchronizationSourcesLock)
			{
				if (!HasRemoteSynchronizationSource(remoteSynchronizationSource))
				{
					return false;
				}

				// found it
				int remoteSynchronizationSourceIndex;
				// RemoveLongValue reports the index it removed, and the other three arrays drop
				// that same index; removing the source at index 1 of three shortens all four
				// arrays to length two and keeps them aligned.
				RemoteSynchronizationSources = RemoveLongValue(RemoteSynchronizationSources, remoteSynchronizationSource, out remoteSynchronizationSourceIndex);
				RemoteRtpStreamIds = RemoveStringValueAt(RemoteRtpStreamIds, remoteSynchronizationSourceIndex);
				RemoteRepairedRtpStreamIds = RemoveStringValueAt(RemoteRepairedRtpStreamIds, remoteSynchronizationSourceIndex);
				InitialReceiveBandwidthEstimates = RemoveIntegerValueAt(InitialReceiveBandwidthEstimates, remoteSynchronizationSourceIndex);
				return true;
			}
		}

		public bool RemoveLocalSynchronizationSource(long localSynchronizationSource)
		{
			lock (_LocalSynchronizationSourcesLock)
			{
				if (!HasLocalSynchronizationSource(localSynchronizationSource))
				{
					return false;
				}

				// found it
				int localSynchronizationSourceIndex;
				// The three parallel local arrays drop the index reported by RemoveLongValue,
				// keeping them aligned with LocalSynchronizationSources.
				LocalSynchronizationSources = RemoveLongValue(LocalSynchronizationSources, localSynchronizationSource, out localSynchronizationSourceIndex);
				LocalRtpStreamIds = RemoveStringValueAt(LocalRtpStreamIds, localSynchronizationSourceIndex);
				LocalRepairedRtpStreamIds = RemoveStringValueAt(LocalRepairedRtpStreamIds, localSynchronizationSourceIndex);
				InitialSendBandwidthEstimates = RemoveIntegerValueAt(InitialSendBandwidthEstimates, localSynchronizationSourceIndex);
				return true;
			}
		}

		public bool RemoveLocalContributingSource(long localContributingSource)
		{
			lock (_LocalContributingSourcesLock)
			{
				if (!HasLocalContributingSource(localContributingSource))
				{
					return false;
				}

				// found it
				LocalContributingSources = RemoveLongValue(LocalContributingSources, localContributingSource);
				return true;
			}
		}

		private static int GetIntegerValueIndex(int[] array, int value)
		{
			// A negative value returns -1, which the Remove helpers treat as not found.
			if (value < 0)
			{
				return -1;
			}

			for (int i = 0; i < array.Length; i++)
			{
				if (array[i] == value)
				{
					return i;
				}
			}

			return -1;
		}

		private static int[] AddIntegerValue(int[] array, int value)
		{
			// Builds a new array one element longer and appends, leaving the input untouched; [5,
			// 9] plus 7 gives a new [5, 9, 7].
			var tempArray = new int[array.Length + 1];
			int sourceIndex = 0;
			int tempIndex = 0;
			while (sourceIndex < array.Length) tempArray[tempIndex++] = array[sourceIndex++];
			tempArray[tempIndex] = value;
			return tempArray;
		}

		private static int[] RemoveIntegerValue(int[] array, int value)
		{
			int valueIndex = 0;
			return RemoveIntegerValue(array, value, out valueIndex);
		}

		private static int[] RemoveIntegerValue(int[] array, int value, out int valueIndex)
		{
			valueIndex = GetIntegerValueIndex(array, value);
			return RemoveIntegerValueAt(array, valueIndex);
		}

		private static int[] RemoveIntegerValueAt(int[] array, int valueIndex)
		{
			// A negative index, meaning not found, returns the same array instance unchanged.
			if (valueIndex < 0)
			{
				return array;
			}

			// Copies every element except the one at valueIndex; [5, 9, 7] at index 1 gives [5,
			// 7].
			var tempArray = new int[array.Length - 1];
			int sourceIndex = 0;
			int tempIndex = 0;
			while (sourceIndex < array.Length)
			{
				if (sourceIndex == valueIndex)
				{
					sourceIndex++;
				}
				else
				{
					tempArray[tempIndex++] = array[sourceIndex++];
				}
			}
			return tempArray;
		}

		private static int GetLongValueIndex(long[] array, long value)
		{
			// Like GetIntegerValueIndex, a negative value is reported as not found.
			if (value < 0)
			{
				return -1;
			}

			for (int i = 0; i < array.Length; i++)
			{
				if (array[i] == value)
				{
					return i;
				}
			}

			return -1;
		}

		private static long[] AddLongValue(long[] array, long value)
		{
			// Copy-and-append, as in AddIntegerValue, so readers holding the old array still see
			// it whole.
			var tempArray = new long[array.Length + 1];
			int sourceIndex = 0;
			int tempIndex = 0;
			while (sourceIndex < array.Length) tempArray[tempIndex++] = array[sourceIndex++];
			tempArray[tempIndex] = value;
			return tempArray;
		}

		private static long[] RemoveLongValue(long[] array, long value)
		{
			int valueIndex = 0;
			return RemoveLongValue(array, value, out valueIndex);
		}

		private static long[] RemoveLongValue(long[] array, long value, out int valueIndex)
		{
			valueIndex = GetLongValueIndex(array, value);
			return RemoveLongValueAt(array, valueIndex);
		}

		private static long[] RemoveLongValueAt(long[] array, int valueIndex)
		{
			if (valueIndex < 0)
			{
				return array;
			}

			var tempArray = new long[array.Length - 1];
			int sourceIndex = 0;
			int tempIndex = 0;
			while (sourceIndex < array.Length)
			{
				if (sourceIndex == valueIndex)
				{
					sourceIndex++;
				}
				else
				{
					tempArray[tempIndex++] = array[sourceIndex++];
				}
			}
			return tempArray;
		}

		private static int GetStringValueIndex(string[] array, string value)
		{
			// A null value is never found; other values match by string contents.
			if (value == null)
			{
				return -1;
			}

			for (int i = 0; i < array.Length; i++)
			{
				if (array[i] == value)
				{
					return i;
				}
			}

			return -1;
		}

		private static string[] AddStringValue(string[] array, string value)
		{
			// Copy-and-append as above; a null value is stored as given.
			var tempArray = new string[array.Length + 1];
			int sourceIndex = 0;
			int tempIndex = 0;
			while (sourceIndex < array.Length) tempArray[tempIndex++] = array[sourceIndex++];
			tempArray[tempIndex] = value;
			return tempArray;
		}

		private static string[] RemoveStringValue(string[] array, string value)
		{
			int valueIndex = 0;
			return RemoveStringValue(array, value, out valueIndex);
		}

		private static string[] RemoveStringValue(string[] array, string value, out int valueIndex)
		{
			valueIndex = GetStringValueIndex(array, value);
			return RemoveStringValueAt(array, valueIndex);
		}

		private static string[] RemoveStringValueAt(string[] array, int valueIndex)
		{
			if (valueIndex < 0)
			{
				return array;
			}

			var tempArray = new string[array.Length - 1];
			int sourceIndex = 0;
			int tempIndex = 0;
			while (sourceIndex < array.Length)
			{
				if (sourceIndex == valueIndex)
				{
					sourceIndex++;
				}
				else
				{
					tempArray[tempIndex++] = array[sourceIndex++];
				}
			}
			return tempArray;
		}

		public bool HasNegotiatedPayloadType(int payloadType)
		{
			// Consults the payload-type registry only, not the negotiated collection.
			return _PayloadTypeRegistry.ContainsKey(payloadType);
		}

		public void SetNegotiatedFormat(int payloadType, TFormat format)
		{
			// A null format means removal: the registry entry for this payload type is taken out,
			// and the format that was stored there is removed from the negotiated collection.
			if (format == null)
			{
				if (_PayloadTypeRegistry.TryRemove(payloadType, out format))
				{
					_NegotiatedFormats.Remove(format);
				}
			}
			else
			{
				var resultFormat = _PayloadTypeRegistry.AddOrUpdate(payloadType, format);
				// The object casts force a reference comparison that ignores any operator overload
				// on TFormat. Only when the registry returns the very instance passed in is that
				// format stamped with the payload type and added to the negotiated collection.
				if ((object)resultFormat == (object)format)
				{
					format.RegisteredPayloadType = payloadType;
					_NegotiatedFormats.Add(format);
				}
			}
		}

		public TFormat GetNegotiatedFormat(int payloadType)
		{
			// Stays null when the payload type is not in the registry.
			TFormat format = null;
			_PayloadTypeRegistry.TryGetValue(payloadType, out format);
			return format;
		}

		public int GetNegotiatedPayloadType(TFormat format)
		{
			// A null format has no payload type, so -1 is returned before scanning.
			if (format == null)
			{
				return -1;
			}

			// verify this format
			foreach (var negotiatedFormat in _NegotiatedFormats.Values)
			{
				// Matching uses IsCompatible rather than identity, so a different but compatible
				// instance resolves to the payload type of the first compatible negotiated format;
				// -1 means none matched.
				if (format.IsCompatible(negotiatedFormat))
				{
					// found it
					return negotiatedFormat.RegisteredPayloadType;
				}
			}

			return -1;
		}
	}
}
