/*
 * Header extension whose data is a 16-bit transport-wide sequence number. The property reads the
 * number from the first two bytes of Data. Assigning the property replaces Data, so the new bytes
 * go through the base class Verify. ParseBytes reuses the base layout parser and wraps the id and
 * bytes it returns.
 */
namespace VALMEBEX.BelneLio.Rtp
{
    class HeaderTransportWideCC : HeaderDataDescription
    {
        internal const string FormalName = "http://www.ietf.org/id/draft-holmer-rmcat-transport-wide-cc-extensions-01";

        public int TransportWideSequenceNumber { get { return Binary.FromBytes16(Data, 0, false); } set { Data = Binary.ToBytes16(value, false); } }

        /// <summary>
        /// Elements built from a sequence number get id -1.
        /// </summary>
        public HeaderTransportWideCC(HeaderExtensionForm form, int sequenceNumber) : base(HeaderExtensionType.TransportWideCC, form, -1, Binary.ToBytes16(sequenceNumber, false)) { }

        public HeaderTransportWideCC(HeaderExtensionForm form, int id, byte[] sequenceNumberBytes) : base(HeaderExtensionType.TransportWideCC, form, id, sequenceNumberBytes) { }

        public static HeaderTransportWideCC ParseBytes(DataBuffer buf, int offset, HeaderExtensionForm form, out int bytesRead)
        {
            ParseBytes(buf, offset, form, out bytesRead, out int identifer, out byte[] data);

            return new HeaderTransportWideCC(form, identifer, data);
        }
    }
}
