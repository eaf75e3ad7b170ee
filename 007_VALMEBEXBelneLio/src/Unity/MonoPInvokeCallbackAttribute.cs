/*
 * Declares an attribute whose constructor accepts a Type and discards it.
 */
using System;

namespace VALMEBEX.BelneLio.Unity
{
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
