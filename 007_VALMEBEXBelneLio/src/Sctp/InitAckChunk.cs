/*
 * Builds and reads the INIT ACK chunk of an SCTP association setup: a 20-byte fixed part followed
 * by TLV parameters. The fixed part holds type, flags, length, initiate tag, receiver window,
 * stream counts and initial TSN. GetBytes writes the fixed fields, the state cookie and any IPv4,
 * host name and unrecognized-parameter entries, then inserts the total length at offset 2 once
 * everything else is known. ParseBytes walks the parameters by type, filling the same properties
 * and merging extension information into the partial reliability, dynamic address reconfiguration
 * and authentication settings objects. Parameters it does not handle are collected for reporting
 * back to the sender, and an unrecognized one carrying the stop flag ends handling of everything
 * after it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace VALMEBEX.BelneLio.Sctp
{
    internal class InitAckChunk : ControlChunk
    {
        public long InitiateTag { get; set; }
        public long AdvertisedReceiverWindowCredit { get; set; }
        public int NumberOfOutboundStreams { get; set; }
        public int NumberOfInboundStreams { get; set; }
        public long InitialTsn { get; set; }

        /// <summary>
        /// IPv4 address parameters in the order they were parsed or set; null when there are none,
        /// in which case GetBytes writes no address parameters.
        /// </summary>
        public IPv4ChunkParameter[] IPv4Addresses { get; set; }

        public HostNameAddressChunkParameter HostNameAddress { get; set; } //HOST_NAME_ADDR
        public StateCookieChunkParameter StateCookieChunk { get; set; } //STATE_COOKIE
        public UnrecognizedParameterChunkParameter UnrecognizedParameter { get; set; }//UNRECOGNIZED_PARAM

        public AuthenticatedChunksParameters AuthenticatedChunksParameters { get; set; }
        public PartialReliabilitySupportParameters PartialReliabilityParameters { get; set; }
        public DynamicAddressReconfigurationSupportParameters DynamicAddressReconfigurationParameters { get; set; }
        /// <summary>
        /// Chunk type bytes taken from the peer's supported-extensions parameter. Only ParseBytes
        /// sets this, and it then derives the three settings objects from it.
        /// </summary>
        public byte[] SupportedExtensionsChunks { get; private set; } //SUPPORTED_EXT

        /// <summary>
        /// Parsed parameters that must be sent back to the peer. This stays null when ParseBytes
        /// found nothing to report.
        /// </summary>
        public GenericChunkParameter[] UnrecognizedParametersThatNeedToBeReportedBackToSender { get; set; }

        /// <summary>
        /// ParseBytes calls this with null for the cookie, host name and unrecognized parameter,
        /// and fills them from the parameter list afterwards.
        /// </summary>
        public InitAckChunk(long initiateTag, long advertisedReceiverWindowCredit,
            int numberOfOutboundStreams, int numberOfInboundStreams, long initialTsn,
            StateCookieChunkParameter stateCookie, HostNameAddressChunkParameter hostNameAddress, UnrecognizedParameterChunkParameter unrecognizedParameter)
        {
            CanBundleWithDataAndSackChunks = false;

            Type = ChunkType.InitiationAck;
            InitiateTag = initiateTag;
            AdvertisedReceiverWindowCredit = advertisedReceiverWindowCredit;
            NumberOfOutboundStreams = numberOfOutboundStreams;
            NumberOfInboundStreams = numberOfInboundStreams;
            InitialTsn = initialTsn;
            StateCookieChunk = stateCookie;
            HostNameAddress = hostNameAddress;
            UnrecognizedParameter = unrecognizedParameter;

            Unrecognized = false;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        /// <summary>
        /// StateCookieChunk must be set, because its GetBytes is called unconditionally. Every
        /// other optional part is appended only when non-null, in the order cookie, IPv4 addresses,
        /// host name, unrecognized parameter.
        /// </summary>
        public static byte[] GetBytes(InitAckChunk chunk)
        {
            ByteCollection bytes = new ByteCollection();

            bytes.Add((byte)chunk.Type);
            bytes.Add(0);//flags

            bytes.AddRange(Binary.ToBytes32(chunk.InitiateTag, false));
            bytes.AddRange(Binary.ToBytes32(chunk.AdvertisedReceiverWindowCredit, false));
            bytes.AddRange(Binary.ToBytes16(chunk.NumberOfOutboundStreams, false));
            bytes.AddRange(Binary.ToBytes16(chunk.NumberOfInboundStreams, false));
            bytes.AddRange(Binary.ToBytes32(chunk.InitialTsn, false));

            bytes.AddRange(chunk.StateCookieChunk.GetBytes());

            if (chunk.IPv4Addresses != null)
            {
                for (int i = 0; i < chunk.IPv4Addresses.Length; i++)
                {
                    bytes.AddRange(chunk.IPv4Addresses[i].GetBytes());
                }
            }

            if (chunk.HostNameAddress != null)
            {
                bytes.AddRange(chunk.HostNameAddress.GetBytes());
            }

            if (chunk.UnrecognizedParameter != null)
            {
                bytes.AddRange(chunk.UnrecognizedParameter.GetBytes());
            }

            // The length is inserted last, right after the type and flag bytes. Count does not yet
            // include the two length bytes, hence +2. Example: if the cookie parameter serializes
            // to 24 bytes and nothing else is set, Count is 18 + 24 = 42 and the written length is
            // 44.
            bytes.InsertRange(2, Binary.ToBytes16(bytes.Count + 2, false));//lenght

            return bytes.ToArray();
        }
        /// <summary>
        /// The chunk must start at index 0 of bytes, since every field offset below is absolute. On
        /// success offsetPlus is the index just past the last parameter read; on a bad parameter or
        /// any exception the result is null and offsetPlus is 0.
        /// </summary>
        public static InitAckChunk ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                Log.Debug("SCTP manager received INIT_ACK chunk from the other party");

                // The length field bounds the parameter loop. Parameters begin at offset 20, right
                // after the fixed fields read here.
                int length = Binary.FromBytes16(bytes, 2, false);
                long initiateTag = Binary.FromBytes32(bytes, 4, false);
                long advertisedReceiverWindowCredit = Binary.FromBytes32(bytes, 8, false);

                int numberOfOutboundStreams = Binary.FromBytes16(bytes, 12, false);
                int numberOfInboundStreams = Binary.FromBytes16(bytes, 14, false);
                long initialTsn = Binary.FromBytes32(bytes, 16, false);

                // This is cleared by the first unhandled parameter whose flag forbids further
                // processing. After that, every parameter, even a known type, falls through to the
                // final else branch and is only checked for its stop and report flags.
                bool processParameters = true;

                List<GenericChunkParameter> unrecognizedParameters = new List<GenericChunkParameter>();

                // The cookie, host name and unrecognized parameter start as null and are filled by
                // the loop.
                InitAckChunk chunk = new InitAckChunk(initiateTag, advertisedReceiverWindowCredit,
                    numberOfOutboundStreams, numberOfInboundStreams, initialTsn,
                    null, null, null);

                int index = 20;

                while (index < length)
                {
                    // offsetPlus receives the size of this parameter as reported by
                    // TlvParameter.ParseBytes, and is added to index at the end of each pass.
                    TlvParameter parameter = TlvParameter.ParseBytes(bytes, index, out offsetPlus);

                    // One parameter that cannot be parsed discards the whole chunk.
                    if (parameter == null)
                    {
                        offsetPlus = 0;
                        return null;
                    }

                    // The casts in these branches rely on TlvParameter.ParseBytes returning the
                    // matching subclass for each type number; a mismatched object throws an
                    // InvalidCastException, which lands in the catch block and yields null.
                    if (parameter.Type == 7 && processParameters)
                    {
                        chunk.StateCookieChunk = (StateCookieChunkParameter)parameter;
                    }
                    else if (parameter.Type == 5 && processParameters)
                    {
                        // Each IPv4 parameter rebuilds the array one element longer, copying
                        // earlier entries and putting the new one last, so the order matches the
                        // wire. Example: after two address parameters the array is [first,
                        // second].
                        IPv4ChunkParameter[] normalChunks = new IPv4ChunkParameter[1];

                        if (chunk.IPv4Addresses != null)
                        {
                            normalChunks = new IPv4ChunkParameter[chunk.IPv4Addresses.Length + 1];
                            for (int i = 0; i < chunk.IPv4Addresses.Length; i++)
                            {
                                normalChunks[i] = chunk.IPv4Addresses[i];
                            }
                        }

                        /* in the INIT and INIT ACK, note that an incoming SCTP packet can contain many IP
                        addresses and the SCTP association will communicate over all of those addresses.
                        The SCTP endpoint MAY specify more than one IPv4 address.
                        In that case, the Receiver MUST use the source address of an inbound SCTP packet as the primary path.
                        */

                        normalChunks[normalChunks.Length - 1] = (IPv4ChunkParameter)parameter;
                        chunk.IPv4Addresses = normalChunks;
                    }
                    else if (parameter.Type == 8 && processParameters)
                    {
                        chunk.UnrecognizedParameter = (UnrecognizedParameterChunkParameter)parameter;
                    }
                    else if (parameter.Type == 11 && processParameters)
                    {
                        chunk.HostNameAddress = (HostNameAddressChunkParameter)parameter;
                    }
                    else if (parameter.Type == 49152 && processParameters)
                    {
                        // No data from a type 49152 parameter is used. It only marks partial
                        // reliability as supported, creating the settings object if needed.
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
                        // The extension list must be assigned before the update call, because that
                        // method iterates it.
                        chunk.SupportedExtensionsChunks = ((SupportedExtensionsChunkParameter)parameter).SupportedChunkExtensions;
                        chunk.UpdateSupportedFunctionalityFromTheListOfSupportedExtensions();
                    }
                    else if (parameter.Type == 32770 && processParameters)
                    {
                        // The random value, HMAC list and chunk list each either create the
                        // authentication settings with only their own field set, or fill that
                        // field in the existing object. This lets the three combine in any arrival
                        // order.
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
                        // An empty chunk list is ignored and does not mark authentication as
                        // supported.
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
                        // Execution reaches this branch for types not handled above, and for any
                        // type once processParameters is false.
                        if (parameter.DoNotProcessFurtherParametersIfItIsNotRecognized)
                        {
                            processParameters = false;
                        }
                        if (parameter.ReportToSenderIfItIsNotRecognized)
                        {
                            unrecognizedParameters.Add(GenericChunkParameter.ToGenericParameter(parameter));
                        }
                    }

                    // This check runs for every parameter, whichever branch above handled it.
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

                // index is now the first position at or beyond the length field's value, and it is
                // returned as the number of bytes consumed.
                offsetPlus = index;
                return chunk;
            }
            catch (Exception)
            {
                offsetPlus = 0;
                return null;
            }
        }

        /// <summary>
        /// Maps the peer's supported-extension chunk types onto settings. ForwardCumulativeTSN
        /// marks partial reliability and ReConfig marks dynamic address reconfiguration.
        /// Authentication is marked only when AsConf, AsConfAck and Auth all appear. Existing
        /// settings objects are updated rather than replaced, so values set by earlier parameters
        /// are kept.
        /// </summary>
        private void UpdateSupportedFunctionalityFromTheListOfSupportedExtensions()
        {
            bool asconf = false;
            bool asconfAck = false;
            bool authChunk = false;

            // Unknown types are only logged, so a peer that lists extensions not known here is
            // still accepted.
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

            // The three flags are gathered across the whole list because authentication is enabled
            // only when all three were listed, in any order. Example: a list holding AsConf and
            // Auth but not AsConfAck leaves the authentication settings untouched.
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
