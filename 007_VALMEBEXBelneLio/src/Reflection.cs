using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq.Expressions;
using System.Reflection;
using System.Text;

namespace VALMEBEX.BelneLio
{
    /// <summary>
    /// Utilities for using the Reflection API to accomplish various tasks.
    /// </summary>
    internal static class Reflection
    {
        /// <summary>
        /// Returns a delegate that will invoke the given <paramref name="getMethod"/> (ie, the getter method for some property).
        /// </summary>
        /// <typeparam name="TClass">The containing class type.</typeparam>
        /// <typeparam name="TProperty">The property type.</typeparam>
        /// <param name="getMethod">The getter method.</param>
        /// <returns>A delegate invoking the getter method.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Highly cachable value.")]
        public static Func<TClass, TProperty> CompilePropertyGetMethod<TClass, TProperty>(MethodInfo getMethod)
        {
            // A null getter, such as a property with no get accessor, gives a null delegate rather
            // than an exception.
            if (getMethod == null)
            {
                return null;
            }

            var parameter = Expression.Parameter(typeof(TClass), "obj");

            // Builds obj => (TProperty)(ReturnType)((DeclaringType)obj).Getter(). The inner cast
            // lets TClass be object or a base type, and throws at call time for an unrelated
            // instance. The outer cast boxes value results when TProperty is object. Compiling is
            // costly, so the result is meant to be cached and reused.
            return Expression.Lambda<Func<TClass, TProperty>>(
                Expression.Convert(
                    Expression.Convert(
                        Expression.Call(
                            Expression.Convert(parameter, getMethod.DeclaringType), //instance
                            getMethod
                        ),
                        getMethod.ReturnType),
                    typeof(TProperty)),
                parameter)
                .Compile();
        }

        /// <summary>
        /// Returns a delegate that will invoke the given <paramref name="getMethod"/> (ie, the getter method for some property), converting the 
        /// result to object.
        /// </summary>
        /// <typeparam name="TClass">The containing class type.</typeparam>
        /// <param name="getMethod">The getter method.</param>
        /// <returns>A delegate invoking the getter method.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Highly cachable value.")]
        public static Func<TClass, object> CompilePropertyGetMethod<TClass>(MethodInfo getMethod)
        {
            // Fixes the result type to object, so value-type results are boxed.
            return CompilePropertyGetMethod<TClass, object>(getMethod);
        }

        /// <summary>
        /// Returns a delegate that will invoke the given <paramref name="getMethod"/> (ie, the getter method for some property), converting the 
        /// result to object.
        /// </summary>
        /// <param name="getMethod">The getter method.</param>
        /// <returns>A delegate invoking the getter method.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Highly cachable value.")]
        public static Func<object, object> CompilePropertyGetMethod(MethodInfo getMethod)
        {
            // Both the instance and the result are object, and the instance is cast to the
            // declaring type at call time.
            return CompilePropertyGetMethod<object, object>(getMethod);
        }

        /// <summary>
        /// Returns a delegate that will invoke the given <paramref name="setMethod"/> (ie, the setter method for some property).
        /// </summary>
        /// <typeparam name="TClass">The containing class type.</typeparam>
        /// <typeparam name="TProperty">The property type.</typeparam>
        /// <param name="setMethod">The setter method.</param>
        /// <returns>A delegate invoking the setter method.</returns>
        public static Action<TClass, TProperty> CompilePropertySetMethod<TClass, TProperty>(MethodInfo setMethod)
        {
            // A null setter, such as a read-only property, gives a null delegate.
            if (setMethod == null)
            {
                return null;
            }

            var parameter = Expression.Parameter(typeof(TClass), "obj");

            var obj = Expression.Convert(parameter, setMethod.DeclaringType);

            var val = Expression.Parameter(typeof(TProperty), "val");

            // Converts the value to the setter's first parameter type. When TProperty is object
            // this casts or unboxes at call time, so a wrong type or a null for a value-type
            // property throws then, not here.
            var convert = Expression.Convert(val, setMethod.GetParameters()[0].ParameterType);

            var objExpr = Expression.Call(
                obj,
                setMethod,
                convert);

            // The resulting delegate takes the instance first and the value second.
            return Expression.Lambda<Action<TClass, TProperty>>(
                objExpr,
                parameter,
                val)
                .Compile();
        }

        /// <summary>
        /// Returns a delegate that will invoke the given <paramref name="setMethod"/> (ie, the setter method for some property), converting the 
        /// arg to type <see cref="object"/>.
        /// </summary>
        /// <typeparam name="TClass">The containing class type.</typeparam>
        /// <param name="setMethod">The setter method.</param>
        /// <returns>A delegate invoking the setter method.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Highly cachable value.")]
        public static Action<TClass, object> CompilePropertySetMethod<TClass>(MethodInfo setMethod)
        {
            return CompilePropertySetMethod<TClass, object>(setMethod);
        }

        /// <summary>
        /// Returns a delegate that will invoke the given <paramref name="setMethod"/> (ie, the setter method for some property), converting the 
        /// arg to type <see cref="object"/>.
        /// </summary>
        /// <param name="setMethod">The setter method.</param>
        /// <returns>A delegate invoking the setter method.</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods", Justification = "Highly cachable value.")]
        public static Action<object, object> CompilePropertySetMethod(MethodInfo setMethod)
        {
            return CompilePropertySetMethod<object, object>(setMethod);
        }
    }
}
