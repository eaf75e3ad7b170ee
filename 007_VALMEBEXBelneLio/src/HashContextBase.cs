/*
 * Base for hash contexts. It records the hash type and routes Compute and Destroy to the
 * subclass's DoCompute and DoDestroy. String input is UTF-8 encoded first. The static overloads
 * create a HashContext, hash once and destroy it.
 */
using System;
namespace VALMEBEX.BelneLio
{
    public abstract class HashContextBase
    {
        public HashType Type { get; private set; }
        protected abstract void DoDestroy();
        protected abstract DataBuffer DoCompute(DataBuffer input);

        public HashContextBase(HashType type)
        {
            Type = type;
        }

        public void Destroy()
        {
            DoDestroy();
        }

    	public DataBuffer Compute(string inputString) {
            return DoCompute(DataBuffer.Wrap(Utf8.Encode(inputString)));
        }

        public DataBuffer Compute(DataBuffer input)
        {
            return DoCompute(input);
        }

        public static DataBuffer Compute(HashType type, string inputString)
        {
            var context = new HashContext(type);
            var result = context.Compute(inputString);
            context.Destroy();
            // The digest lives in its own buffer, so it stays usable after the context is
            // destroyed.
            return result;
        }

        public static DataBuffer Compute(HashType type, DataBuffer input)
        {
            var context = new HashContext(type);
            var result = context.Compute(input);
            context.Destroy();
            return result;
        }
    }
}
