/*
 * Caches reflection results for the container: the constructors it may call for a type, and closed
 * generic types built from an open implementation type. Each lookup checks its dictionary first
 * and computes and stores a result only on a miss, so later calls with the same key return the
 * cached array or type.
 */
namespace TinyIoC
{
    #region Using Directives

    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Linq.Expressions;

    #endregion

    #region Attributes

    /// <summary>
    /// The constructor to use for TinyIoC. If this is not populated TinyIoC will use either the default constructor or the one with the most arguments.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Constructor, Inherited = false, AllowMultiple = false)]
    public sealed class TinyIoCConstructorAttribute : Attribute
    {

    }

    #endregion

    #region Reflection cache

    public static class TinyIoCReflectionCache
    {
        public static IEnumerable<ConstructorInfo> GetUsableConstructors(Type type)
        {
            ConstructorInfo[] constructorInfo = null;

            if (!_UsableConstructors.TryGetValue(type, out constructorInfo))
            {
                // Public, internal and protected internal constructors pass this filter; private
                // and protected-only ones are dropped.
                var usableConstructors =
                    from constructor in type.GetConstructors(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    where !constructor.IsPrivate
                       && !constructor.IsFamily
                    select constructor;

                var annotatedConstructors =
                    from constructor in usableConstructors
                    where constructor.GetCustomAttributes(typeof(TinyIoCConstructorAttribute), false).Any()
                    select constructor;

                // When any usable constructor carries TinyIoCConstructorAttribute, only the marked
                // ones remain candidates.
                if (annotatedConstructors.Any())
                    usableConstructors = annotatedConstructors.ToList();

                // Most parameters come first, so a type with (), (A) and (A, B) constructors
                // yields (A, B), (A), ().
                constructorInfo = usableConstructors.OrderByDescending(ctor => ctor.GetParameters().Length).ToArray();

                _UsableConstructors[type] = constructorInfo;
            }

            return constructorInfo;
        }

        internal static Type GetGenericImplementationType(Type typeToConstruct, Type requestedType)
        {
            var cacheKey = typeToConstruct.FullName + ":" + requestedType.FullName;

            Type extantGeneric;
            if (!_GenericTypes.TryGetValue(cacheKey, out extantGeneric))
            {
                Type[] genericArguments = null;
                // A requested type that is not generic, or has no type arguments, cannot supply
                // the arguments needed to close the implementation, so resolution fails.
                if (requestedType == null || !requestedType.IsGenericType || !(genericArguments = requestedType.GetGenericArguments()).Any())
                    throw new TinyIoCResolutionException(typeToConstruct);

                // For example, an implementation Repo<> requested as IRepo<int> becomes Repo<int>.
                extantGeneric = typeToConstruct.MakeGenericType(genericArguments);
                _GenericTypes[cacheKey] = extantGeneric;
            }

            return extantGeneric;
        }

        static readonly SafeDictionary<Type, ConstructorInfo[]> _UsableConstructors = new SafeDictionary<Type, ConstructorInfo[]>();
        static readonly SafeDictionary<string, Type> _GenericTypes = new SafeDictionary<string, Type>();
    }

    #endregion
}
