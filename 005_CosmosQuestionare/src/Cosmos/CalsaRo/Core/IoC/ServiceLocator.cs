using System;

namespace Cosmos.CalsaRo.Core.IoC
{
    /// <summary>
    /// The one service locator of the app. The app's setup points it at its container with
    /// SetResolver; GetInstance then asks that container for the type.
    /// </summary>
    public class ServiceLocator
    {
        private static readonly ServiceLocator _current = new ServiceLocator();
        private Func<Type, object> _resolver;

        public static ServiceLocator Current
        {
            get { return _current; }
        }

        public static void SetResolver(Func<Type, object> inResolver)
        {
            _current._resolver = inResolver;
        }

        public T GetInstance<T>()
        {
            return (T)_resolver(typeof(T));
        }
    }
}
