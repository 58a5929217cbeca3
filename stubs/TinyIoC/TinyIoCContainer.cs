// Stand-in for the part of TinyIoC (a single-file container, not served) that the program's
// TinyIoC.cs fragment lacks: the container (Current, Register<,>().AsSingleton(), Resolve<>),
// SafeDictionary and TinyIoCResolutionException. It builds on the fragment's
// TinyIoCReflectionCache and is compiled into the program beside it.
namespace TinyIoC
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public class SafeDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> dictionary = new Dictionary<TKey, TValue>();

        public bool TryGetValue(TKey key, out TValue value)
        {
            lock (dictionary)
                return dictionary.TryGetValue(key, out value);
        }

        public TValue this[TKey key]
        {
            set
            {
                lock (dictionary)
                    dictionary[key] = value;
            }
        }
    }

    public class TinyIoCResolutionException : Exception
    {
        public TinyIoCResolutionException(Type type) : base("Unable to resolve type: " + type.FullName)
        {
        }
    }

    public sealed class TinyIoCContainer
    {
        public static TinyIoCContainer Current { get; } = new TinyIoCContainer();

        private readonly SafeDictionary<Type, RegisterOptions> registrations = new SafeDictionary<Type, RegisterOptions>();

        public sealed class RegisterOptions
        {
            private readonly object sync = new object();
            internal Type Implementation;
            internal bool Singleton;
            internal object Instance;

            public RegisterOptions AsSingleton()
            {
                Singleton = true;
                return this;
            }

            internal object Get(TinyIoCContainer container)
            {
                if (!Singleton)
                    return container.Construct(Implementation);
                lock (sync)
                    return Instance ?? (Instance = container.Construct(Implementation));
            }
        }

        public RegisterOptions Register<RegisterType, RegisterImplementation>() where RegisterImplementation : class, RegisterType
        {
            var options = new RegisterOptions { Implementation = typeof(RegisterImplementation) };
            registrations[typeof(RegisterType)] = options;
            return options;
        }

        public ResolveType Resolve<ResolveType>() where ResolveType : class => (ResolveType)Resolve(typeof(ResolveType));

        private object Resolve(Type type)
        {
            if (registrations.TryGetValue(type, out var options))
                return options.Get(this);
            if (type.IsClass && !type.IsAbstract)
                return Construct(type);
            throw new TinyIoCResolutionException(type);
        }

        /// <summary>The first usable constructor, largest first, whose parameters all resolve.</summary>
        private object Construct(Type type)
        {
            foreach (var constructor in TinyIoCReflectionCache.GetUsableConstructors(type))
            {
                var parameters = constructor.GetParameters();
                // Only registered parameter types count here, so a constructor needing an
                // unregistered concrete class is skipped, although Resolve could build it; real
                // TinyIoC can resolve such parameters automatically.
                if (parameters.All(p => registrations.TryGetValue(p.ParameterType, out _)))
                    return constructor.Invoke(parameters.Select(p => Resolve(p.ParameterType)).ToArray());
            }
            throw new TinyIoCResolutionException(type);
        }
    }
}
