/*
 * Builds and reads the unrecognized-parameter parameter, which wraps one or more complete TLV
 * parameters echoed back after a 4-byte header. Nested parameters are serialized through their own
 * GetBytes and parsed back through TlvParameter.ParseBytes.
 */
using System;
using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Sctp
{
    //generically handles incoming parameters unrecognized by the sctp implementation in an organized manner
    class UnrecognizedParameterChunkParameter : TlvParameter
    {

        public TlvParameter[] UnrecognizedParameters { get; set; }

        public UnrecognizedParameterChunkParameter(TlvParameter[] chunkParameter) : base()
        {
            this.Type = ParameterType.UnrecognizedParameter;
            this.UnrecognizedParameters = chunkParameter;
        }

        public override byte[] GetBytes()
        {
            return GetBytes(this);
        }

        public static byte[] GetBytes(UnrecognizedParameterChunkParameter parameter)
        {
            ByteCollection collection = new ByteCollection();
            collection.AddRange(Binary.ToBytes16(ParameterType.UnrecognizedParameter, false));
            foreach(TlvParameter tlvparam in parameter.UnrecognizedParameters){
                collection.AddRange(tlvparam.GetBytes());
            }
            // The length is inserted last so it covers the nested parameters. collection.Count
            // already includes the 2-byte type, so adding 2 accounts for the length field itself:
            // one nested 8-byte parameter gives 12.
            collection.InsertRange(2, Binary.ToBytes16(2 + collection.Count, false));

            return collection.ToArray();
        }

        public static UnrecognizedParameterChunkParameter ParseBytes(byte[] bytes, out int offsetPlus)
        {
            try
            {
                int length = Binary.FromBytes16(bytes, 2, false);

                int offset = 4;
                // A wrapper with no nested parameter returns null but still reports its declared
                // length as consumed; a failed nested parse instead reports zero.
                if (length <= 4)
                {
                    Log.Debug("SCTP Unrecognized Parameter Chunk must contain at least one parameter");
                    offsetPlus = length;
                    return null;
                }
                bool doneParsing = true;
                List<TlvParameter> listParameter = new List<TlvParameter>();
                while(doneParsing){
                    // Each nested parse sets offsetPlus to that parameter's size, which is added
                    // to the running offset; the loop stops once the offset reaches the declared
                    // length.
                    TlvParameter unrecognizedParameter = TlvParameter.ParseBytes(bytes, offset, out offsetPlus);
                    if (unrecognizedParameter == null)
                    {
                        offsetPlus = 0;
                        return null;
                    }
                    listParameter.Add(unrecognizedParameter);
                    offset = offsetPlus + offset;
                    if (offset >= length)
                    {
                        doneParsing = false;
                    }
                }
                // The reported total is the final offset from the start of this parameter, which
                // can exceed the declared length when the last nested parameter runs past it.
                offsetPlus = offset;
                return new UnrecognizedParameterChunkParameter(listParameter.ToArray());
            }
            catch (Exception)
            {
                Log.Debug("Could not parse SCTP Unrecognized Parameter Chunk Parameter");
                offsetPlus = 0;
                return null;
            }
        }

    }
}
