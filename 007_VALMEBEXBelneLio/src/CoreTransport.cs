using System;
using VALMEBEX.BelneLio;
using VALMEBEX.BelneLio.Ice;

namespace VALMEBEX.BelneLio {

    /// <summary>
    /// A core transport which will be used by either audio, video, data, or RTCP to
    /// provide encrypted communication channels.
    /// </summary>
    internal class CoreTransport {

        /// <summary>
        /// The lock is handed in by the owner and passed unchanged to complementary transports and
        /// to their DTLS transport, so all of them share one lock.
        /// </summary>
        private readonly object _Lock;

        private readonly string _ConnectionId;

        private readonly IScheduler _Scheduler;

        /// <summary>
        /// Settable. Every instance, complementary ones included, gets a freshly generated id in
        /// the constructor, so it never copies the reference transport's id.
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// Both buffer sizes are read live from the gatherer on each access and are not stored
        /// here.
        /// </summary>
        public int SendBufferSize { get { return this.Gatherer.SendBufferSize; } }

        public int ReceiveBufferSize { get { return this.Gatherer.ReceiveBufferSize; } }

        public Gatherer Gatherer { get; private set; }

        public Ice.Transport IceTransport { get; private set; }

        public Dtls.Transport DtlsTransport { get; private set; }

        public BundleTransport BundleTransport { get; private set; }

        /// <summary>
        /// WebRTC bundle policy requires that the entire connection uses DTLS.
        /// For these situations, the RTCP connection will have its DtlsTransport removed.
        /// </summary>
        public void RemoveDtlsTransport() {
            // Once this is null, GetStats and GetInfo skip the DTLS part. The DtlsTransport held
            // by the BundleTransport is not touched here.
            this.DtlsTransport = null;
        }

        public TransportStats GetStats() {

            var transportStats = new TransportStats
            {
                Id = Id,
                Timestamp = DateTime.UtcNow
            };

            // DTLS fills the stats first and ICE second. If both set the same field, the ICE value
            // is the one that remains.
            if (DtlsTransport != null) {
                DtlsTransport.UpdateStats(transportStats);
            }

            if (IceTransport != null) {
                IceTransport.UpdateStats(transportStats);
            }

            return transportStats;
        }

        public TransportInfo GetInfo()
        {

            var transportInfo = new TransportInfo
            {
                Id = Id
            };

            // Same order as GetStats: DTLS first, then ICE, so ICE has the last word on any field
            // both of them write.
            if (DtlsTransport != null)
            {
                DtlsTransport.UpdateInfo(transportInfo);
            }

            if (IceTransport != null)
            {
                IceTransport.UpdateInfo(transportInfo);
            }

            return transportInfo;
        }

        public CoreTransport(object lockObject, string connectionId, IScheduler scheduler, Gatherer gatherer, Ice.Transport iceTransport, Dtls.Transport dtlsTransport, BundleTransport bundleTransport) {

            // A fresh id for each instance, so a complementary transport reports stats and info
            // under its own id.
            this.Id = Utility.GenerateId();
            _Lock = lockObject;
            _ConnectionId = connectionId;
            _Scheduler = scheduler;
            this.Gatherer = gatherer;
            this.IceTransport = iceTransport;
            this.DtlsTransport = dtlsTransport;
            this.BundleTransport = bundleTransport;
        }

        /// <summary>
        /// Returns a <see cref="VALMEBEX.BelneLio.CoreTransport"/> identical to this/reference CoreTransport except with its
        /// DtlsTransport configured to be complementary with this CoreTransport. See IETF rtcp-mux-13 section 5.1.3 for
        /// mechanism details.
        /// </summary>
        /// <param name="certificates">
        /// The DTLS server certificates.
        /// </param>
        /// <param name="cipherSuites">
        /// The DTLS cipher suites.
        /// </param>
        /// <param name="serverMinVersion">
        /// The minimum DTLS protocol version for the local peer's DTLS server.
        /// </param>
        /// <param name="serverMaxVersion">
        /// The maximum DTLS protocol version for the local peer's DTLS server.
        /// </param>
        /// <param name="clientVersion">
        /// The DTLS protocol version for the local peer's DTLS client.
        /// </param>
        /// <param name="preferredRole">
        /// The preferred DTLS role for this peer. The transport may be forced to use a different role.
        /// </param>
        /// <param name="logContext">
        /// The log context.
        /// </param>
        /// <returns>
        /// A complementary <see cref="VALMEBEX.BelneLio.CoreTransport"/>.
        /// </returns>
        public CoreTransport CreateComplementaryCoreTransport(
            DtlsCertificate[] certificates, DtlsCipherSuite[] cipherSuites,
            DtlsProtocolVersion serverMinVersion, DtlsProtocolVersion serverMaxVersion,
            DtlsProtocolVersion clientVersion, DtlsRole preferredRole, LogContext logContext) {

            try {
                // The reference gatherer must still be in the New state. The other overload throws
                // that check outside its own try, so when called from here it is caught below and
                // rewrapped.
                var complementaryCoreTransport = CreateComplementaryCoreTransport(logContext);
                // The DTLS transport runs on the complementary ICE transport, not on this one's,
                // and uses the shared lock and connection id.
                complementaryCoreTransport.DtlsTransport = new Dtls.Transport(
                    _Lock, _ConnectionId, complementaryCoreTransport.IceTransport,
                    certificates, cipherSuites,
                    serverMinVersion, serverMaxVersion,
                    clientVersion, preferredRole);
                complementaryCoreTransport.DtlsTransport.UpdateLogContext(logContext);
                // The bundle transport was built with no DTLS transport. It must be pointed at the
                // new one, or the complementary path has no DTLS transport to use through it.
                complementaryCoreTransport.BundleTransport.DtlsTransport = complementaryCoreTransport.DtlsTransport;
                return complementaryCoreTransport;
            }
            catch (Exception ex) {
                // Every failure, including the New-state check, reaches callers as a plain
                // Exception whose text contains only the inner message.
                throw new Exception(string.Format("Could not create Complementary (RTCP) Core Transport: {0}", ex.Message));
            }
        }

        /// <summary>
        /// Returns a <see cref="VALMEBEX.BelneLio.CoreTransport"/> identical to this/reference CoreTransport except with its
        /// DtlsTransport set to null. This new transport is then intended to be used with a DtlsTransport that is enabled for
        /// the complementary (e.g. RTCP) connection. See IETF rtcp-mux-13 section 5.1.3 for mechanism details.
        /// </summary>
        /// <param name="logContext">
        /// The log context.
        /// </param>
        /// <returns>
        /// A complementary <see cref="VALMEBEX.BelneLio.CoreTransport"/>.
        /// </returns>
        public CoreTransport CreateComplementaryCoreTransport(LogContext logContext) {

            // The RTCP gatherer and transport are derived from the reference ones before gathering
            // starts. Once gathering has left New, this throws directly, without the wrapping
            // applied below.
            if (Gatherer.State != IceGatheringState.New) {
                throw new Exception("IceLink: complementary core transport for non-multiplexing cases can only be created when reference core transport is in the new state.");
            }

            try {
                // Each part gets the log context as soon as it is built, before the core transport
                // that holds them exists.
                var gatherer = Gatherer.CreateRtcpGatherer();
                gatherer.UpdateLogContext(logContext);
                var iceTransport = IceTransport.CreateRtcpTransport();
                iceTransport.UpdateLogContext(logContext);
                // Built with no DTLS transport. The overload that takes certificates fills it in
                // afterwards; otherwise it stays without one.
                var bundleTransport = new BundleTransport(iceTransport, null, BundleTransport.HexDump);
                bundleTransport.UpdateLogContext(logContext);
                // Shares the lock, connection id and scheduler with this transport. DtlsTransport
                // is null, so stats and info for this transport cover ICE only until one is set.
                return new CoreTransport(_Lock, _ConnectionId, _Scheduler, gatherer, iceTransport, null, bundleTransport);
            }
            catch (Exception ex) {
                throw new Exception(string.Format("Could not create Complementary (RTCP) Core Transport: {0}", ex.Message));
            }
        }
    }
}
