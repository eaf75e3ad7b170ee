using VALMEBEX.BelneLio;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio
{
	/// <summary>
	/// Implements a collection of remote media.
	/// </summary>
	public class RemoteMediaCollection : Collection<RemoteMedia, RemoteMediaCollection>
	{
		/// <summary>
		/// This Id-keyed index is kept in step with the inner list by AddSuccess and RemoveSuccess,
		/// and is guarded by its own lock.
		/// </summary>
		private Dictionary<string, RemoteMedia> _Lookup = new Dictionary<string, RemoteMedia>();
		private object _LookupLock = new object();

		/// <summary>
		/// Gets a media instance by id.
		/// </summary>
		/// <param name="id">The media id.</param>
		/// <returns></returns>
		public RemoteMedia GetById(string id)
		{
			RemoteMedia media = null;
			lock (_LookupLock)
			{
				// A null id throws, as Dictionary does for null keys.
				if (_Lookup.TryGetValue(id, out media))
				{
					return media;
				}
			}
			return null;
		}

		/// <summary>
		/// Make a successful add possible to the inner list.
		/// </summary>
		protected override void AddSuccess(RemoteMedia value)
		{
			base.AddSuccess(value);
			lock (_LookupLock)
			{
				// The index is keyed by the Id at the time of adding, and a second media with the
				// same Id replaces the first one in it.
				_Lookup[value.Id] = value;
			}
		}

		/// <summary>
		/// Make a successful remove possible on the inner list.
		/// </summary>
		protected override void RemoveSuccess(RemoteMedia value)
		{
			base.RemoveSuccess(value);
			lock (_LookupLock)
			{
				// Removing either of two media that share an Id drops that Id from the index.
				_Lookup.Remove(value.Id);
			}
		}

		/// <summary>
		/// The de-generecized array from list method.
		/// </summary>
		protected override RemoteMedia[] ArrayFromList(List<RemoteMedia> list)
		{
			return list.ToArray();
		}

		/// <summary>
		/// Empty collection creator.
		/// </summary>
		protected override RemoteMediaCollection CreateCollection()
		{
			return new RemoteMediaCollection();
		}
	}
}
