using System.Diagnostics.CodeAnalysis;
using System;

namespace VALMEBEX.BelneLio.Asn1
{
    /// <summary>
    /// Base for constructed types whose elements may each be a different Any type.
    /// </summary>
    internal abstract class Array : Any
    {
        /// <summary>
        /// The values that this array instance represents.
        /// </summary>
        public Any[] Values { get; set; }
    }
}
