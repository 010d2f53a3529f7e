// Stand-in for MvvmCross (library not served here): the IoC container behind Mvx.IoCProvider.
// Singletons are built lazily from their factories, registered types are built anew on every
// Resolve with constructor injection, and resolving an unregistered type throws.
using System;
using System.Collections.Generic;
using System.Linq;
using MvvmCross.Exceptions;
using MvvmCross.Logging;
using MvvmCross.Navigation;
using MvvmCross.Plugin.Messenger;

namespace MvvmCross.IoC
{
    /// <summary>
    /// Maps each registered type to a resolver. A singleton's factory runs once, under its own
    /// lock, on the first resolve. RegisterType builds a new instance on each resolve through
    /// IoCConstruct, which tries the public constructors from most parameters down. TryResolve
    /// reads the map under its lock but runs the resolver outside that lock, so a factory may
    /// resolve other types, as the IMvxLog factory does.
    /// </summary>
    public interface IMvxIoCProvider
    {
        void RegisterSingleton<TInterface>(Func<TInterface> constructor) where TInterface : class;
        void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom;
        T Resolve<T>() where T : class;
        object Resolve(Type type);
        bool TryResolve<T>(out T resolved) where T : class;
    }

    internal class MvxIoCContainer : IMvxIoCProvider
    {
        private readonly Dictionary<Type, Func<object>> _resolvers = new Dictionary<Type, Func<object>>();

        public MvxIoCContainer()
        {
            // The framework's own services, which a platform setup registers before the app runs.
            RegisterSingleton<IMvxLogProvider>(() => new MvxSerilogLogProvider());
            RegisterSingleton<IMvxLog>(() => Resolve<IMvxLogProvider>().GetLogFor("MvvmCross"));
            RegisterSingleton<IMvxMessenger>(() => new MvxMessengerHub());
            RegisterSingleton<IMvxNavigationService>(() => new MvxNavigationService());
        }

        public void RegisterSingleton<TInterface>(Func<TInterface> constructor) where TInterface : class
        {
            var gate = new object();
            var created = false;
            TInterface instance = null;
            Register(typeof(TInterface), () =>
            {
                lock (gate)
                {
                    if (!created)
                    {
                        instance = constructor();
                        created = true;
                    }
                    return instance;
                }
            });
        }

        public void RegisterType<TFrom, TTo>() where TFrom : class where TTo : class, TFrom
        {
            Register(typeof(TFrom), () => IoCConstruct(typeof(TTo)));
        }

        public T Resolve<T>() where T : class => (T)Resolve(typeof(T));

        public bool TryResolve<T>(out T resolved) where T : class
        {
            var found = TryResolve(typeof(T), out var instance);
            resolved = (T)instance;
            return found;
        }

        public object Resolve(Type type)
        {
            if (!TryResolve(type, out var instance))
                throw new MvxException($"Failed to resolve type {type.FullName}: nothing is registered for it");
            return instance;
        }

        /// <summary>
        /// Builds a type through the public constructor with the most parameters that can all be
        /// resolved from the registrations.
        /// </summary>
        internal object IoCConstruct(Type type)
        {
            foreach (var ctor in type.GetConstructors().OrderByDescending(c => c.GetParameters().Length))
            {
                var parameters = ctor.GetParameters();
                var args = new object[parameters.Length];
                var ok = true;
                for (var i = 0; i < parameters.Length && ok; i++)
                    ok = TryResolve(parameters[i].ParameterType, out args[i]);
                if (ok)
                    return ctor.Invoke(args);
            }
            throw new MvxException($"Failed to construct {type.FullName}: no public constructor whose parameters are all registered");
        }

        private void Register(Type type, Func<object> resolver)
        {
            lock (_resolvers)
                _resolvers[type] = resolver;
        }

        private bool TryResolve(Type type, out object instance)
        {
            Func<object> resolver;
            lock (_resolvers)
                _resolvers.TryGetValue(type, out resolver);
            instance = resolver?.Invoke();
            return resolver != null;
        }
    }
}
