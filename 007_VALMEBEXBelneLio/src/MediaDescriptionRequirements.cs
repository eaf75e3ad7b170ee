/*
 * Holds the settings a media section needs: stream type, encryption, SDES, DTLS, ICE and bundle
 * choices. Two setters enforce rules. An application stream accepts only a required encryption
 * policy. Setting the encryption modes to just the null mode lowers a required policy to
 * negotiated. The address and candidate getters create a default value on first read, so they
 * never return null.
 */
namespace VALMEBEX.BelneLio
{
    internal abstract class MediaDescriptionRequirements : MediaDescriptionRequirementsBase
    {
        /// <summary>
        /// Starts as required without checking StreamType, so the application-stream rule applies
        /// only when the setter runs.
        /// </summary>
        private EncryptionPolicy _EncryptionPolicy = EncryptionPolicy.Required;
        private EncryptionMode[] _EncryptionModes;
        private SdesPolicy _SdesPolicy = SdesPolicy.Negotiated;
        private TransportAddress _LikelyTransportAddress;
        private Candidate[] _IceCandidates;

        public string StreamId { get; set; }

        public StreamType StreamType { get; set; }

        public bool Disabled { get; set; }

        public bool UseDtls { get; set; }

        public bool UseSdes { get; set; }

        public EncryptionPolicy EncryptionPolicy
        {
            get
            {
                return _EncryptionPolicy;
            }
            set
            {
                // StreamType is read when the policy is assigned, so set StreamType first.
                // Changing StreamType later does not recheck the policy.
                if (StreamType == StreamType.Application) // Data streams require encryption.
                {
                    if (value != EncryptionPolicy.Required)
                    {
                        throw new System.Exception("Data streams require encryption.");
                    }
                    _EncryptionPolicy = value;
                }
                else
                {
                    _EncryptionPolicy = value;
                }
            }
        }

        public EncryptionMode[] EncryptionModes
        {
            get
            {
                return _EncryptionModes;
            }
            set
            {
                // A null or empty list throws, so at least one mode is always stored once this
                // setter has run.
                if (value == null || value.Length == 0)
                {
                    throw new System.Exception("At least one encryption mode must be specified.");
                }
                // For an application stream, this assignment throws in the EncryptionPolicy
                // setter. In that case the null-only list is refused and _EncryptionModes keeps
                // its old value.
                if (value.Length == 1 && value[0] == EncryptionMode.Null && EncryptionPolicy == EncryptionPolicy.Required)
                {
                    // promote encryption policy to negotiated (from required) since user is explicitly disabling
                    // encryption for this stream
                    EncryptionPolicy = EncryptionPolicy.Negotiated;
                }
                _EncryptionModes = value;
            }
        }

        public SdesPolicy SdesPolicy
        {
            get
            {
                return _SdesPolicy;
            }
            set
            {
                _SdesPolicy = value;
            }
        }

        public DtlsParameters DtlsParameters { get; set; }

        public TransportAddress LikelyTransportAddress
        {
            get
            {
                // Built once on the first read and reused until a new value is assigned. Assigning
                // null makes the next read build it again.
                if (_LikelyTransportAddress == null)
                {
                    _LikelyTransportAddress = new TransportAddress("0.0.0.0", 9);
                }
                return _LikelyTransportAddress;
            }
            set
            {
                _LikelyTransportAddress = value;
            }
        }

        public bool UseIce { get; set; }

        public IceParameters LocalIceParameters { get; set; }

        public Candidate[] IceCandidates
        {
            get
            {
                // The empty array is cached, so callers can enumerate the candidates without
                // checking for null.
                if (_IceCandidates == null)
                {
                    _IceCandidates = new Candidate[] { };
                }
                return _IceCandidates;
            }
            set
            {
                _IceCandidates = value;
            }
        }

        public IcePolicy IcePolicy { get; set; }

        public BundlePolicy BundlePolicy { get; set; }
    }
}
