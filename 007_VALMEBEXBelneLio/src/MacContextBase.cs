/*
 * Base for message authentication code contexts, routing Compute and Destroy to the subclass's
 * DoCompute and DoDestroy. The static Compute builds a MacContext from the type and key, computes
 * one MAC over the input and destroys the context.
 */
using System;
namespace VALMEBEX.BelneLio
{
    public abstract class MacContextBase
    {
        public MacType Type { get; private set; }
        protected abstract void DoDestroy();
        protected abstract DataBuffer DoCompute(DataBuffer input);

        public MacContextBase(MacType type)
        {
            Type = type;
        }

        public void Destroy()
        {
            DoDestroy();
        }

        public DataBuffer Compute(DataBuffer input)
        {
            return DoCompute(input);
        }

        public static DataBuffer Compute(MacType type, DataBuffer key, DataBuffer input)
        {
            var context = new MacContext(type, key);
            var result = context.Compute(input);
            context.Destroy();
            return result;
        }
    }
}
