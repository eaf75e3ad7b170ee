namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Encapsulates the parameters required for DTLS.
    /// </summary>
    public class DtlsParameters
    {
        /// <summary>
        /// The role in which you expect to operate on the DTLS layer.
        /// </summary>
        public DtlsRole Role { get; set; }

        /// <summary>
        /// When negotiating roles between peers that you expect to operate in DTLS.Auto role,
        /// the preferred role is what will be selected when both peers state 'Auto' for their
        /// rolls. If both peers state 'Client' / 'Server' and the other also request
        /// 'Client' / 'Server', the roll that is not requested by the preferred role will be used.
        /// In other words, if you state a PreferredRole of Client and your remote peer also
        /// claims Client, the negotiated role will be Server. This is useful in situations where
        /// multiple peers need to reconnect to a single peer using the same local port.
        /// </summary>
        public DtlsRole PreferredRole { get; set; }

        /// <summary>
        /// The fingerprint.
        /// </summary>
        public DtlsFingerprint Fingerprint
        {
            get
            {
                return Utility.FirstOrDefault(Fingerprints);
            }
            set
            {
                if (value == null)
                {
                    Fingerprints = null;
                }
                else
                {
                    Fingerprints = new DtlsFingerprint[] { value };
                }
            }
        }

        /// <summary>
        /// The fingerprints.
        /// </summary>
        public DtlsFingerprint[] Fingerprints { get; set; }

        /// <summary>
        /// Constructs an instance of DTLS parameters with a role, fingerprint and a preferred role equal to the role.
        /// </summary>
        /// <param name="role"></param>
        /// <param name="fingerprints"></param>
        public DtlsParameters(DtlsRole role, DtlsFingerprint[] fingerprints)
            : this(role, fingerprints, role)
        { }

        /// <summary>
        /// Constructs an instance of DTLS parameters with a role, fingerprint and preferred role.
        /// </summary>
        /// <param name="role"></param>
        /// <param name="fingerprints"></param>
        /// <param name="preferredRole"></param>
        public DtlsParameters(DtlsRole role, DtlsFingerprint[] fingerprints, DtlsRole preferredRole)
        {
            Role = role;
            Fingerprints = fingerprints;
            PreferredRole = preferredRole;
        }

        internal DtlsRole Negotiate(DtlsRole remoteRole)
        {
            if (Role == DtlsRole.Auto)
            {
                if (remoteRole == DtlsRole.Client)
                {
                    Role = DtlsRole.Server;
                }
                else if (remoteRole == DtlsRole.Server)
                {
                    Role = DtlsRole.Client;
                }
                else
                {
                    // both roles are auto
                    if (PreferredRole == DtlsRole.Server)
                    {
                        Role = DtlsRole.Server;
                    }
                    else
                    {
                        Role = DtlsRole.Client;
                    }
                }
            }
            else if(Role == DtlsRole.Client)
            {
                if(remoteRole == DtlsRole.Auto)
                {
                    remoteRole = DtlsRole.Server;
                }
            }
            else if(Role == DtlsRole.Server)
            {
                if (remoteRole == DtlsRole.Auto)
                {
                    remoteRole = DtlsRole.Client;
                }
            }

            return remoteRole;
        }
    }
}
