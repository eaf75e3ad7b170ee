/*
 * Builds and reads the INIT chunk that opens an SCTP association, with a 20-byte fixed part
 * followed by TLV parameters. GetBytes serializes the local settings: addresses, cookie lifespan
 * suggestion, host name and supported address types. It then adds extension advertisements derived
 * from the partial reliability, authentication and dynamic address reconfiguration settings
 * objects. ParseBytes does the reverse for a peer's INIT, turning forward-TSN, supported-extension
 * and authentication parameters back into those settings objects. Parameters it does not handle
 * are gathered for reporting, and an unrecognized one with the stop flag ends handling of the
 * rest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class InitChunk : ControlChunk
    {
        public long InitiateTag { get; set; }
        public long AdvertisedReceiverWindowCredit { get; set; }
        public int NumberOfOutboundStreams { get; set; }
        public int NumberOfInboundStreams { get; set; }
        public long InitialTsn { get; set; }

        /// <summary>
        /// IPv4 address parameters in wire order; null when there are none.
        /// </summary>
        public IPv4ChunkParameter[] IPv4Addresses { get; set; }
        public CookiePreservativeChunkParameter SuggestedCookieLifeSpanIncrement { get; set; }
        public HostNameAddressChunkParameter HostNameAddress { get; set; } //HOST_NAME_ADDR
        public SupportedAddressTypesChunkParameter SupportedAddressTypes { get; set; } //SUPPORTED_ADDR_TYPES

        public AuthenticatedChunksParameters AuthenticatedChunksParameters { get; set; }
        public PartialReliabilitySupportParameters PartialReliabilityParameters { get; set; }
        public DynamicAddressReconfigurationSupportParameters DynamicAddressReconfigurationParameters { get; set; }
        /// <summary>
        /// Only ParseBytes fills this. GetBytes does not read it and instead derives the extension
        /// list from the settings objects.
        /// </summary>
        public byte[] SupportedExtensionsChunks { get; private set; } //SUPPORTED_EXT

        /// <summary>
        /// This stays null unless ParseBytes found parameters to report.
        /// </summary>
        public GenericChunkParameter[] UnrecognizedParametersThatNeedToBeReportedBackToSender { get; set; }

        /// <summary>
        /// This is the constructor ParseBytes uses. Optional parameters and settings objects are
        /// filled afterwards.
        /// </summary>
        public InitChunk(long initiateTag, long advertisedReceiverWindowCredit,
            int numberOfOutboundStreams, int numberOfInboundStreams, long initialTsn)
        {
            CanBundleWithDataAndSackChunks = false;

            Type = ChunkType.Initiation;
            InitiateTag = initiateTag;
            AdvertisedReceiverWindowCredit = advertisedReceiverWindowCredit;
            NumberOfOutboundStreams = numberOfOutboundStreams;
            NumberOfInboundStreams = numberOfInboundStreams;
            InitialTsn = initialTsn;

            Unrecognized = false;
        }
        /// <summary>
        /// Any settings object or optional parameter passed here may be null, and GetBytes then
        /// leaves the matching parameters out. IPv4Addresses and SupportedAddressTypes are not
        /// taken here and must be set through their properties.
        /// </summary>
        public InitChunk(long initiateTag, long advertisedReceiverWindowCredit,
            int numberOfOutboundStreams, int numberOfInboundStreams,
            long initialTsn, PartialReliabilitySupportParameters partialReliabilityParameters,
            AuthenticatedChunksParameters authenticatedChunksParameters,
            DynamicAddressReconfigurationSupportParameters addressReconfigParameters,
            CookiePreservativeChunkParameter suggestedCookieLifeSpanIncrement, HostNameAddressChunkParameter hostNameAddress)
            : this(initiateTag, advertisedReceiverWindowCredit, numberOfOutboundStreams, numberOfInboundStreams, initialTsn)
        {
            SuggestedCookieLifeSpanIncrement = suggestedCookieLifeSpanIncrement;
            HostNameAddress = hostNameAddress;

            PartialReliabilityParameters = partialReliabilityParameters;
            AuthenticatedChunksParameters = authenticatedChunksParameters;
            DynamicAddressReconfigurationParameters = addressReconfigParameters;

            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// Parameters are appended in a fixed order: IPv4 addresses, cookie preservative, host
        /// name, supported address types, forward-TSN support, supported extensions, then the
        /// authentication trio. Each one is written only when its source is non-null or enabled.
        /// </summary>
        public static byte[] GetBytes(InitChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();

            bytes.Add((byte)chunk.Type);
            bytes.Add(0);//flags

            bytes.AddRange(Binary.ToBytes32(chunk.InitiateTag, false));
            bytes.AddRange(Binary.ToBytes32(chunk.AdvertisedReceiverWindowCredit, false));
            bytes.AddRange(Binary.ToBytes16(chunk.NumberOfOutboundStreams, false));
            bytes.AddRange(Binary.ToBytes16(chunk.NumberOfInboundStreams, false));
            bytes.AddRange(Binary.ToBytes32(chunk.InitialTsn, false));

            if (chunk.IPv4Addresses != null)
            {
                for (int i = 0; i < chunk.IPv4Addresses.Length; i++)
                {
                    bytes.AddRange(chunk.IPv4Addresses[i].GetBytes());
                }
            }
            if (chunk.SuggestedCookieLifeSpanIncrement != null)
            {
                bytes.AddRange(chunk.SuggestedCookieLifeSpanIncrement.GetBytes());
            }
            if (chunk.HostNameAddress != null)
            {
                bytes.AddRange(chunk.HostNameAddress.GetBytes());
            }

            if (chunk.SupportedAddressTypes != null)
            {
                bytes.AddRange(chunk.SupportedAddressTypes.GetBytes());
            }

            // The forward-TSN support parameter depends on the partial reliability flag alone,
            // independently of the extension list built below.
            if (chunk.PartialReliabilityParameters != null)
            {
                if (chunk.PartialReliabilityParameters.PartialReliabilitySupportedByThisEndpoint == true)
                {
                    ForwardTsnSupportedChunkParameter partReliability = new ForwardTsnSupportedChunkParameter();
                    bytes.AddRange(partReliability.GetBytes());
                }
            }

            // An empty extension list produces no supported-extensions parameter at all.
            byte[] extensions = chunk.GenerateAdditionalSupportedExtensions();
            if (extensions.Length != 0)
            {
                bytes.AddRange(new SupportedExtensionsChunkParameter(extensions).GetBytes());
            }

            // The random, HMAC list and chunk list parameters are written together or not at all.
            // They require authentication to be enabled and both the HMAC identifiers and the
            // chunk list to be non-empty; Random itself is not part of the condition.
            if (chunk.AuthenticatedChunksParameters != null)
            {
                if (chunk.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint == true
                    && chunk.AuthenticatedChunksParameters.HmacIdentifiers != null
                    && chunk.AuthenticatedChunksParameters.HmacIdentifiers.Length != 0
                    && chunk.AuthenticatedChunksParameters.ChunksToBeAuthenticated != null
                    && chunk.AuthenticatedChunksParameters.ChunksToBeAuthenticated.Length != 0)
                {
                    bytes.AddRange(new RandomChunkParameter(chunk.AuthenticatedChunksParameters.Random).GetBytes());
                    bytes.AddRange(new RequestedHmacAlgorithmChunkParameter(chunk.AuthenticatedChunksParameters.HmacIdentifiers).GetBytes());
                    bytes.AddRange(new ChunkListChunkParameter(chunk.AuthenticatedChunksParameters.ChunksToBeAuthenticated).GetBytes());
                }
            }

            // Count excludes the two length bytes still to be inserted after type and flags, hence
            // +2. Example: with no optional parts Count is 18, so the length written is 20.
            bytes.InsertRange(2, Binary.ToBytes16(bytes.Count + 2, false));//lenght

            return bytes.ToArray();
        }

        /// <summary>
        /// The chunk must start at index 0 of bytes, because the offsets are absolute. The method
        /// returns the chunk with offsetPlus set to the index past the last parameter. A bad
        /// parameter gives null with offsetPlus 0, and so does any exception, which is also logged
        /// as an error.
        /// </summary>
        public static InitChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                Log.Debug("SCTP manager received INIT chunk from the other party");

                int length = Binary.FromBytes16(bytes, 2, false);
                long initiateTag = Binary.FromBytes32(bytes, 4, false);
                long advertisedReceiverWindowCredit = Binary.FromBytes32(bytes, 8, false);

                int numberOfOutboundStreams = Binary.FromBytes16(bytes, 12, false);
                int numberOfInboundStreams = Binary.FromBytes16(bytes, 14, false);
                long initialTsn = Binary.FromBytes32(bytes, 16, false);

                List<GenericChunkParameter> unrecognizedParameters = new List<GenericChunkParameter>();

                bool processParameters = true;

                InitChunk chunk = new InitChunk(initiateTag, advertisedReceiverWindowCredit, numberOfOutboundStreams, numberOfInboundStreams, initialTsn);

                // Parameters begin right after the 20 fixed bytes and are read until index reaches
                // the length field's value.
                int index = 20;

                while (index < length)
                {
                    TlvParameter parameter = TlvParameter.ParseBytes(bytes, index, out offsetPlus);

                    if (parameter == null)
                    {
                        offsetPlus = 0; return null;
                    }

                    // Type 32773 is skipped whatever the processing state, so it never reaches the
                    // unrecognized branch.
                    if (parameter.Type == 32773)
                    {
                        //this parameter is ignored in an INIT chunk
                    }
                    else if (parameter.Type == 5 && processParameters)
                    {
                        // Each IPv4 parameter rebuilds the array one element longer, keeping
                        // earlier entries in order and putting the new one last.
                        IPv4ChunkParameter[] normalChunks;
                        if (chunk.IPv4Addresses != null)
                        {
                            normalChunks = new IPv4ChunkParameter[chunk.IPv4Addresses.Length + 1];
                            for (int i = 0; i < chunk.IPv4Addresses.Length; i++)
                            {
                                normalChunks[i] = chunk.IPv4Addresses[i];
                            }
                        }
                        else
                        {
                            normalChunks = new IPv4ChunkParameter[1];
                        }
                        normalChunks[normalChunks.Length - 1] = (IPv4ChunkParameter)parameter;
                        chunk.IPv4Addresses = normalChunks;
                    }
                    else if (parameter.Type == 9 && processParameters)
                    {
                        chunk.SuggestedCookieLifeSpanIncrement = (CookiePreservativeChunkParameter)parameter;
                    }
                    else if (parameter.Type == 11 && processParameters)
                    {
                        chunk.HostNameAddress = (HostNameAddressChunkParameter)parameter;
                    }
                    else if (parameter.Type == 12 && processParameters)
                    {
                        chunk.SupportedAddressTypes = (SupportedAddressTypesChunkParameter)parameter;
                    }
                    else if (parameter.Type == 49152 && processParameters)
                    {
                        // A type 49152 parameter only flags partial reliability as supported,
                        // creating the settings object if it is absent.
                        if (chunk.PartialReliabilityParameters == null)
                        {
                            chunk.PartialReliabilityParameters = new PartialReliabilitySupportParameters(true);
                        }
                        else
                        {
                            chunk.PartialReliabilityParameters.PartialReliabilitySupportedByThisEndpoint = true;
                        }
                    }
                    else if (parameter.Type == 32776 && processParameters)
                    {
                        // The extension list must be assigned before the update call, which reads
                        // this array.
                        chunk.SupportedExtensionsChunks = ((SupportedExtensionsChunkParameter)parameter).SupportedChunkExtensions;
                        chunk.UpdateSupportedFunctionalityFromTheListOfSupportedExtensions();
                    }
                    else if (parameter.Type == 32770 && processParameters)
                    {
                        // The random, HMAC and chunk-list parameters each fill one field of a
                        // shared authentication settings object. If the object is absent, it is
                        // created with the other two fields null, so arrival order does not
                        // matter.
                        if (chunk.AuthenticatedChunksParameters == null)
                        {
                            chunk.AuthenticatedChunksParameters = new AuthenticatedChunksParameters(true, ((RandomChunkParameter)parameter).RandomNumber, null, null);
                        }
                        else
                        {
                            chunk.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint = true;
                            chunk.AuthenticatedChunksParameters.Random = ((RandomChunkParameter)parameter).RandomNumber;
                        }
                    }
                    else if (parameter.Type == 32772 && processParameters)
                    {
                        if (chunk.AuthenticatedChunksParameters == null)
                        {
                            chunk.AuthenticatedChunksParameters = new AuthenticatedChunksParameters(true, null, ((RequestedHmacAlgorithmChunkParameter)parameter).HmacIdentifiers, null);
                        }
                        else
                        {
                            chunk.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint = true;
                            chunk.AuthenticatedChunksParameters.HmacIdentifiers = ((RequestedHmacAlgorithmChunkParameter)parameter).HmacIdentifiers;
                        }
                    }
                    else if (parameter.Type == 32771 && processParameters)
                    {
                        // An empty chunk list leaves the authentication settings unchanged.
                        if (((ChunkListChunkParameter)parameter).ChunkList.Length != 0)
                        {
                            if (chunk.AuthenticatedChunksParameters == null)
                            {
                                chunk.AuthenticatedChunksParameters = new AuthenticatedChunksParameters(true, null, null, ((ChunkListChunkParameter)parameter).ChunkList);
                            }
                            else
                            {
                                chunk.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint = true;
                                chunk.AuthenticatedChunksParameters.ChunksToBeAuthenticated = ((ChunkListChunkParameter)parameter).ChunkList;
                            }
                        }
                    }
                    else
                    {
                        // Execution reaches this branch for unhandled types and, once
                        // processParameters is false, for every later parameter except type 32773.
                        if (parameter.DoNotProcessFurtherParametersIfItIsNotRecognized)
                        {
                            processParameters = false;
                        }
                        if (parameter.ReportToSenderIfItIsNotRecognized)
                        {
                            unrecognizedParameters.Add(GenericChunkParameter.ToGenericParameter(parameter));
                        }
                    }

                    // This is checked for every parameter, handled or not. A parameter can
                    // therefore be reported from here even if a branch above already used it.
                    if (TlvParameter.IsInManualListOfUnrecognizedChunkParameterThatMustBeReported(parameter.Type))
                    {
                        GenericChunkParameter parameterToReport = GenericChunkParameter.ToGenericParameter(parameter);
                        unrecognizedParameters.Add(parameterToReport);
                    }

                    index += offsetPlus;
                }

                if (unrecognizedParameters.Count > 0)
                {
                    chunk.UnrecognizedParametersThatNeedToBeReportedBackToSender = unrecognizedParameters.ToArray();
                }

                // index is the first position at or beyond the length value, and it is returned as
                // the bytes consumed.
                offsetPlus = index;
                return chunk;
            }
            catch (Exception)
            {
                Log.Error("Failed to process an incoming SCTP INIT chunk");
                offsetPlus = 0;
                return null;
            }
        }

        /// <summary>
        /// Builds the chunk-type list for the supported-extensions parameter. It adds
        /// ForwardCumulativeTSN when partial reliability is on and Auth when authentication is on.
        /// It adds AsConf, AsConfAck and ReConfig when dynamic address reconfiguration is on.
        /// </summary>
        private byte[] GenerateAdditionalSupportedExtensions()
        {
            ByteCollection bytes = new ByteCollection();

            if (PartialReliabilityParameters != null)
            {
                if (PartialReliabilityParameters.PartialReliabilitySupportedByThisEndpoint == true)
                {
                    bytes.Add(ChunkType.ForwardCumulativeTSN);
                }
            }

            if (this.AuthenticatedChunksParameters != null)
            {
                if (this.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint == true)
                {
                    bytes.Add(ChunkType.Auth);
                }
            }


            if (DynamicAddressReconfigurationParameters != null)
            {
                if (DynamicAddressReconfigurationParameters.DynamicAddressReconfigurationSupportedByThisEndpoint == true)
                {
                    // Reconfiguration is refused only when an authentication settings object
                    // exists and is switched off, and then the whole list is discarded, including
                    // entries already added. Example: with partial reliability on, authentication
                    // present but off, and reconfiguration on, the result is an empty array.
                    // GetBytes then writes no supported-extensions parameter, though the
                    // forward-TSN parameter is still sent. A null authentication object does not
                    // block reconfiguration.
                    if (this.AuthenticatedChunksParameters != null && this.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint == false)
                    {
                        Log.Warn("For SCTP dynamic address reconfiguration to work, SCTP authenticated chunks must be supported");
                        return new byte[0];
                    }
                    else
                    {
                        bytes.Add(ChunkType.AsConf);
                        bytes.Add(ChunkType.AsConfAck);
                        bytes.Add(ChunkType.ReConfig);
                    }
                }
            }

            return bytes.ToArray();
        }

        /// <summary>
        /// Turns the peer's extension list into settings. ForwardCumulativeTSN enables partial
        /// reliability and ReConfig enables dynamic address reconfiguration. Existing settings
        /// objects are updated in place rather than replaced.
        /// </summary>
        private void UpdateSupportedFunctionalityFromTheListOfSupportedExtensions()
        {
            bool asconf = false;
            bool asconfAck = false;
            bool authChunk = false;

            // Unknown chunk types are logged and skipped rather than rejected.
            for (int n = 0; n < SupportedExtensionsChunks.Length; n++)
            {
                if (SupportedExtensionsChunks[n] == ChunkType.ForwardCumulativeTSN)
                {
                    if (this.PartialReliabilityParameters == null)
                    {
                        this.PartialReliabilityParameters = new PartialReliabilitySupportParameters(true);
                    }
                    else
                    {
                        this.PartialReliabilityParameters.PartialReliabilitySupportedByThisEndpoint = true;
                    }
                }
                else if (SupportedExtensionsChunks[n] == ChunkType.ReConfig)
                {
                    if (this.DynamicAddressReconfigurationParameters == null)
                    {
                        this.DynamicAddressReconfigurationParameters = new DynamicAddressReconfigurationSupportParameters(true);
                    }
                    else
                    {
                        this.DynamicAddressReconfigurationParameters.DynamicAddressReconfigurationSupportedByThisEndpoint = true;
                    }
                }
                else if (SupportedExtensionsChunks[n] == ChunkType.AsConf)
                {
                    asconf = true;
                }
                else if (SupportedExtensionsChunks[n] == ChunkType.AsConfAck)
                {
                    asconfAck = true;
                }
                else if (SupportedExtensionsChunks[n] == ChunkType.Auth)
                {
                    authChunk = true;
                }
                else
                {
                    //we could throw an error here, but for futureproofness we do not.
                    Log.Debug(string.Format("Remote party declared ability to send an unknow optional SCTP chunk: {0}", SupportedExtensionsChunks[n].ToString()));
                }
            }

            // Authentication is enabled from this list only when AsConf, AsConfAck and Auth were
            // all listed. Any two of them alone change nothing.
            if (asconf && asconfAck && authChunk)
            {
                if (this.AuthenticatedChunksParameters == null)
                {
                    this.AuthenticatedChunksParameters = new AuthenticatedChunksParameters(true, null, null, null);
                }
                else
                {
                    this.AuthenticatedChunksParameters.AuthenticatedChunksSupportedByThisEndpoint = true;
                }
            }

        }
    }
}
