/*
 * Tracks one relay allocation for a client: its transaction id, reservation, client address,
 * username and realm, an expiry deadline backed by a timeout timer, and the peer permissions and
 * channel bindings it holds. The constructor and Refresh both go through UpdateTimeToExpiry, which
 * replaces the timer; when the timer fires, the onExpires callback receives the client address.
 * Writers of permissions and bindings take a per-collection lock, prune expired entries while
 * scanning, and publish a fresh array snapshot. Readers such as HasPermission and
 * HasChannelBindingNumber scan that snapshot without locking and skip expired entries. Subclasses
 * supply the relay socket's local address, public addresses and port, and extend Close.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using VALMEBEX.BelneLio.Stun;

namespace VALMEBEX.BelneLio.Turn
{
    internal abstract class Allocation
    {
        public DataBuffer TransactionId { get; private set; }
        public DataBuffer Reservation { get; private set; }
        public TransportAddress ClientAddress { get; private set; }
        public string Username { get; private set; }
        public string Realm { get; private set; }

        /// <summary>
        /// UTC deadline set by UpdateTimeToExpiry; IsExpired compares against it directly, so
        /// expiry is visible even before the timer callback runs.
        /// </summary>
        private DateTime Expires;
        /// <summary>
        /// Lifetime in seconds from the last update that went ahead.
        /// </summary>
        private long _LastLifetime;
        public long LastLifetime { get { return _LastLifetime; } }

        public bool IsExpired { get { return DateTime.UtcNow.Ticks > Expires.Ticks; } }

        private Action1<TransportAddress> _OnExpires;
        private TimeoutTimer _ExpirationTimer;

        public abstract string LocalIPAddress { get; }

        public abstract string[] PublicIPAddresses { get; }

        public abstract int LocalPort { get; }

        private const int MillisecondsPerSecond = 1000;

        /// <summary>
        /// Mutable working lists, touched only under their locks; the arrays below are rebuilt from
        /// them and replaced whole, so lock-free readers always see a complete array.
        /// </summary>
        private List<Permission> _PermissionsList = new List<Permission>();
        private List<ChannelBinding> _ChannelBindingsList = new List<ChannelBinding>();

        private Permission[] _Permissions = new Permission[0];
        public Permission[] Permissions { get { return _Permissions; } }

        private ChannelBinding[] _Channels = new ChannelBinding[0];
        public ChannelBinding[] ChannelBindings { get { return _Channels; } }

        private object _PermissionsLock = new object();
        private object _ChannelBindingsLock = new object();

        public Allocation(DataBuffer transactionId, DataBuffer reservation, TransportAddress clientAddress, string username, string realm, long lifetime, Action1<TransportAddress> onExpires)
        {
            if (transactionId == null) throw new Exception("transactionId cannot be null");
            if (clientAddress == null) throw new Exception("clientAddress cannot be null");
            if (username == null) throw new Exception("username cannot be null");
            if (realm == null) throw new Exception("realm cannot be null");

            // Stores a new DataBuffer built from ToArray with the caller's endianness flag.
            // Reservation may be null and is then stored as null.
            TransactionId = transactionId == null ? transactionId : DataBuffer.Wrap(transactionId.ToArray(), transactionId.LittleEndian);
            Reservation = reservation == null ? reservation : DataBuffer.Wrap(reservation.ToArray(), reservation.LittleEndian);
            ClientAddress = clientAddress;
            Username = username;
            Realm = realm;

            _OnExpires = onExpires;
            // No timer exists yet at this point, so this first update always goes ahead.
            UpdateTimeToExpiry(lifetime);
        }

        public bool Refresh(long lifetime)
        {
            return UpdateTimeToExpiry(lifetime);
        }

        private bool UpdateTimeToExpiry(long lifetime)
        {
            // Goes ahead only when there is no timer yet or Stop on the current one returns true;
            // otherwise nothing changes and Refresh reports false.
            if (_ExpirationTimer == null || _ExpirationTimer.Stop())
            {
                _LastLifetime = lifetime;
                Expires = System.DateTime.UtcNow.AddSeconds(lifetime);
                _ExpirationTimer = new TimeoutTimer(ExpiredCallback, null);
                // Seconds become milliseconds for the timer, e.g. 600 becomes 600000. A failed
                // Start is only logged; the deadline still applies through IsExpired and the
                // method still returns true.
                try { _ExpirationTimer.Start((int)(lifetime * MillisecondsPerSecond)); }
                catch (Exception ex)
                {
                    Log.Error("Could not start TURN allocation expiration timer.", ex);
                }
                return true;
            }
            return false;
        }

        private void ExpiredCallback(object state)
        {
            // The client address is the only value handed back, so the owner must locate the
            // allocation by it.
            if (_OnExpires != null) _OnExpires(ClientAddress);
        }

        /// <summary>
        /// Returns true only when a new permission is added. A live permission for the same address
        /// is extended and false is returned. Expired entries met before a match are removed, and
        /// i-- keeps the scan on the element that shifted into the freed slot.
        /// </summary>
        public bool AddPermission(string remoteIPAddress)
        {
            lock (_PermissionsLock)
            {
                for (var i = 0; i < _PermissionsList.Count; i++)
                {
                    var permission = _PermissionsList[i];
                    if (permission.IsExpired)
                    {
                        _PermissionsList.RemoveAt(i);
                        i--;
                        continue;
                    }
                    if (permission.Address == remoteIPAddress)
                    {
                        permission.ExtendTimeToExpiry();
                        return false;
                    }
                }
                _PermissionsList.Add(new Permission(remoteIPAddress));
                // The snapshot is rebuilt only on add. On the extend path the array still holds
                // the same Permission object, so the new expiry is visible to readers anyway.
                _Permissions = _PermissionsList.ToArray();
            }
            return true;
        }

        /// <summary>
        /// Returns null on success and a BadRequestError on conflict, matching on xorRemoteAddress;
        /// remoteAddress appears only in log text. Example with an existing binding of 0x4000 to A:
        /// (A, 0x4000) extends it, (A, 0x4001) fails with a channel number mismatch, and (B,
        /// 0x4000) fails with an address mismatch.
        /// </summary>
        public Stun.Error AddChannelBinding(TransportAddress xorRemoteAddress, int channelNumber, TransportAddress remoteAddress)
        {
            lock (_ChannelBindingsLock)
            {
                for (var i = 0; i < _ChannelBindingsList.Count; i++)
                {
                    var channelBinding = _ChannelBindingsList[i];
                    if (channelBinding.IsExpired)
                    {
                        _ChannelBindingsList.RemoveAt(i);
                        i--;
                        continue;
                    }
                    if (channelBinding.ChannelNumber == channelNumber && channelBinding.Address.Equals(xorRemoteAddress))
                    {
                        channelBinding.ExtendTimeToExpiry();
                        if (Log.IsDebugEnabled) Log.Debug(String.Format("Extending {0}:{1} allocation channel binding for {2}.", channelBinding.Address.IPAddress, channelBinding.ChannelNumber.ToString(), remoteAddress.ToString()));
                        return null;
                    }
                    if (channelBinding.Address.Equals(xorRemoteAddress))
                    {
                        var message = String.Format("Could not extend {0}:{1} allocation channel binding for {2}. Channel number mismatch ({3}).", channelBinding.Address.IPAddress, channelBinding.ChannelNumber.ToString(), remoteAddress.ToString(), channelNumber.ToString());
                        if (Log.IsErrorEnabled) Log.Error(message);
                        return new BadRequestError(message);
                    }
                    if (channelBinding.ChannelNumber == channelNumber)
                    {
                        var message = String.Format("Could not extend {0}:{1} allocation channel binding for {2}. Address mismatch ({3}).", channelBinding.Address.IPAddress, channelBinding.ChannelNumber.ToString(), remoteAddress.ToString(), xorRemoteAddress.IPAddress);
                        if (Log.IsErrorEnabled) Log.Error(message);
                        return new BadRequestError(message);
                    }
                }

                _ChannelBindingsList.Add(new ChannelBinding(xorRemoteAddress, channelNumber));
                _Channels = _ChannelBindingsList.ToArray();

                // A new binding also adds or extends a permission for the peer IP. This runs while
                // the binding lock is held and then takes the permission lock, so the lock order
                // is bindings, then permissions.
                AddPermission(xorRemoteAddress.IPAddress);
            }
            if (Log.IsDebugEnabled) Log.Debug(String.Format("Adding {0}:{1} allocation channel binding for {2}.", xorRemoteAddress.IPAddress, channelNumber.ToString(), remoteAddress.ToString()));
            return null;
        }

        public bool HasPermission(string remoteIPAddress)
        {
            foreach (var permission in _Permissions)
            {
                if (permission.Address == remoteIPAddress && !permission.IsExpired)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns the peer address bound to the channel number, or null when there is no live
        /// binding.
        /// </summary>
        public TransportAddress HasChannelBindingNumber(int channelNumber)
        {
            foreach (var channelBinding in _Channels)
            {
                if (channelBinding.ChannelNumber == channelNumber && !channelBinding.IsExpired)
                {
                    return channelBinding.Address;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the live channel number for the address, or 0 when there is none.
        /// </summary>
        public int HasChannelBindingAddress(TransportAddress remoteAddress)
        {
            foreach (var channelBinding in _Channels)
            {
                if (channelBinding.Address.Equals(remoteAddress) && !channelBinding.IsExpired)
                {
                    return channelBinding.ChannelNumber;
                }
            }
            return 0;
        }

        /// <summary>
        /// Only stops and drops the timer; permissions and bindings are kept. Overrides call this
        /// before closing their sockets.
        /// </summary>
        public virtual void Close()
        {
            if (_ExpirationTimer != null)
            {
                _ExpirationTimer.Stop();
                _ExpirationTimer = null;
            }
        }
    }
}
