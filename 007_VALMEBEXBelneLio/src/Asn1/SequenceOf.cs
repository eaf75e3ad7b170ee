using System.Collections.Generic;

namespace VALMEBEX.BelneLio.Asn1
{
    internal class SequenceOf<T> : ArrayOf<T> where T : Any
    {
        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public SequenceOf()
        {
        }

        /// <summary>
        /// Constructs an instance.
        /// </summary>
        public SequenceOf(T[] values)
        {
            Values = values;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override void GetProperties(out int tag, out int klass, out bool isConstructed, out bool isIndefinite)
        {
            tag = 16;
            klass = Class.Universal;
            // A SEQUENCE is always constructed, with universal tag 16.
            isConstructed = true;
            isIndefinite = false;
        }

        /// <summary>
        /// Required override for serialization.
        /// </summary>
        public override byte[] GetContents()
        {
            var collection = new ByteCollection();
            // Contents are each element's full encoding laid end to end in array order. An empty
            // array gives empty contents.
            foreach (var value in Values)
            {
                collection.AddRange(value.GetBytes());
            }
            return collection.ToArray();
        }
    }
}
