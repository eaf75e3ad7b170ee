/*
 * Keeps a connection collection searchable by two keys, the internal Id and the optional
 * ExternalId. The base Collection calls AddSuccess and RemoveSuccess, and these keep two
 * dictionaries in step with membership. Each member's OnExternalIdChange event feeds
 * ProcessExternalIdChange, so the external index follows later id changes. All dictionary access
 * goes through _LookupLock.
 */
using System.Collections.Generic;

namespace VALMEBEX.BelneLio {
    internal class ConnectionCollection : Collection<Connection,ConnectionCollection> {

        /// <summary>
        /// Returns null when no member has this internal id; TryGetById does the same lookup but
        /// returns a success flag instead.
        /// </summary>
        public Connection GetById(string id) {
            Connection connection = null;
            lock (_LookupLock) {
                if (_LookupByInternalId.TryGetValue(id, out connection)) {
                    return connection;
                }
            }
            return null;
        }
        public Connection GetByExternalId(string id) {
            Connection connection = null;
            lock (_LookupLock) {
                if (_LookupByExternalId.TryGetValue(id, out connection)) {
                    return connection;
                }
            }
            return null;
        }
        public bool TryGetById(string id, out Connection connection) {
            lock (_LookupLock) {
                return _LookupByInternalId.TryGetValue(id, out connection);
            }
        }
        public bool TryGetByExternalId(string id, out Connection connection) {
            lock (_LookupLock) {
                return _LookupByExternalId.TryGetValue(id, out connection);
            }
        }

        /// <summary>
        /// Holds only members whose ExternalId was non-null when added or last changed; a later
        /// member with the same external id replaces the earlier entry.
        /// </summary>
        private Dictionary<string, Connection> _LookupByExternalId = new Dictionary<string, Connection>();
        private Dictionary<string, Connection> _LookupByInternalId = new Dictionary<string, Connection>();
        private object _LookupLock = new object();

        protected override void AddSuccess(Connection value) {
            base.AddSuccess(value);
            lock (_LookupLock) {
                _LookupByInternalId[value.Id] = value;
                var id = value.ExternalId;
                if (id != null) {
                    _LookupByExternalId[id] = value;
                }
                // Removing before adding leaves exactly one subscription from this collection when
                // the same connection is added again, so ProcessExternalIdChange runs once per
                // change.
                value.OnExternalIdChange -= ProcessExternalIdChange;
                value.OnExternalIdChange += ProcessExternalIdChange;
            }
        }

        protected override void RemoveSuccess(Connection value) {
            base.RemoveSuccess(value);
            lock (_LookupLock) {
                _LookupByInternalId.Remove(value.Id);
                var id = value.ExternalId;
                if (id != null) {
                    _LookupByExternalId.Remove(id);
                }
                value.OnExternalIdChange -= ProcessExternalIdChange;
            }
        }

        protected override Connection[] ArrayFromList(List<Connection> list) {
            return list.ToArray();
        }

        protected override ConnectionCollection CreateCollection() {
            return new ConnectionCollection();
        }

        /// <summary>
        /// Rekeys the external index: when the id changes from "a" to "b", the "a" entry is dropped
        /// and "b" maps to the connection. A null old or new id skips that step, and a connection
        /// no longer in the internal index is ignored.
        /// </summary>
        private void ProcessExternalIdChange(string internalId, string oldExternalId) {
            lock (_LookupLock) {
                Connection connection = null;
                if (_LookupByInternalId.TryGetValue(internalId, out connection)) {
                    var externalId = connection.ExternalId;
                    if (oldExternalId != null) {
                        _LookupByExternalId.Remove(oldExternalId);
                    }
                    if (externalId != null) {
                        _LookupByExternalId[externalId] = connection;
                    }
                }
            }
        }

    }
}
