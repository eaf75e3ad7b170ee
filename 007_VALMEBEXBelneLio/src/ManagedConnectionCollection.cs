using System.Collections.Generic;
using System.Linq;

namespace VALMEBEX.BelneLio
{
    public class ManagedConnectionCollection : Collection<ManagedConnection, ManagedConnectionCollection>
    {
        /// <summary>
        /// Both lookups mirror the base collection: AddSuccess fills them and RemoveSuccess empties
        /// them, always under _LookupLock.
        /// </summary>
        private Dictionary<string, ManagedConnection> _Lookup = new Dictionary<string, ManagedConnection>();
        private Dictionary<string, ManagedConnection> _RemoteLookup = new Dictionary<string, ManagedConnection>();
        private object _LookupLock = new object();

        /// <summary>
        /// Returns the ManagedConnection in this collection with a specific Id.
        /// </summary>
        /// <param name="id">The connection Id to get.</param>
        /// <returns>The ManagedConnection.</returns>
        public ManagedConnection GetById(string id)
        {
            // A null id returns null instead of reaching the dictionary, which throws on a null
            // key.
            if (id == null)
            {
                return null;
            }

            ManagedConnection connection = null;
            lock (_LookupLock)
            {
                if (_Lookup.TryGetValue(id, out connection))
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the ManagedConnection in this collection with a specific RemoteId.
        /// </summary>
        /// <param name="id">The RemoteId to get.</param>
        /// <returns>The ManagedConnection.</returns>
        public ManagedConnection GetByRemoteId(string id)
        {
            if (id == null)
            {
                return null;
            }

            ManagedConnection connection = null;
            lock (_LookupLock)
            {
                if (_RemoteLookup.TryGetValue(id, out connection))
                {
                    return connection;
                }
            }
            return null;
        }

        /// <summary>
        /// Attempts to return the ManagedConnection in this collection with a specific Id.
        /// </summary>
        /// <param name="id">The connection Id to get.</param>
        /// <param name="connection">The ManagedConnection.</param>
        /// <returns>Whether the ManagedConnection was found.</returns>
        public bool TryGetById(string id, out ManagedConnection connection)
        {
            // Same null guard as GetById, reported as not found.
            if (id == null)
            {
                connection = null;
                return false;
            }
            lock (_LookupLock)
            {
                return _Lookup.TryGetValue(id, out connection);
            }
        }

        /// <summary>
        /// Attempts to return the ManagedConnection in this collection with a specific RemoteId.
        /// </summary>
        /// <param name="id">The RemoteId to get.</param>
        /// <param name="connection">The ManagedConnection.</param>
        /// <returns>Whether the ManagedConnection was found.</returns>
        public bool TryGetByRemoteId(string id, out ManagedConnection connection)
        {
            if (id == null)
            {
                connection = null;
                return false;
            }
            lock (_LookupLock)
            {
                return _RemoteLookup.TryGetValue(id, out connection);
            }
        }

        protected override void AddSuccess(ManagedConnection value)
        {
            base.AddSuccess(value);
            lock (_LookupLock)
            {
                // A second connection with the same Id replaces the earlier one in this lookup.
                _Lookup[value.Id] = value;
                // A connection without a RemoteConnectionId can only be found by Id.
                if (value.RemoteConnectionId != null)
                {
                    _RemoteLookup[value.RemoteConnectionId] = value;
                }
            }
        }

        protected override void RemoveSuccess(ManagedConnection value)
        {
            base.RemoveSuccess(value);
            lock (_LookupLock)
            {
                _Lookup.Remove(value.Id);
                if (value.RemoteConnectionId != null)
                {
                    _RemoteLookup.Remove(value.RemoteConnectionId);
                }
            }
        }

        protected override ManagedConnection[] ArrayFromList(List<ManagedConnection> list)
        {
            return list.ToArray();
        }

        /// <summary>
        /// Lets the base class build new collections of this concrete type.
        /// </summary>
        protected override ManagedConnectionCollection CreateCollection()
        {
            return new ManagedConnectionCollection();
        }
    }
}
