using Microsoft.Extensions.DependencyInjection;
using System;

namespace Cyvovel.Infra.IoC
{
    /// <summary>
    /// Process-wide service locator over Microsoft.Extensions.DependencyInjection. The composition
    /// code fills it (Register or Build) before any engine object is created; objects that are
    /// built with "new" take their collaborators from it with Resolve. Registering again replaces
    /// the whole container.
    /// </summary>
    public static class IocContainer
    {
        private static readonly object SyncRoot = new object();
        private static ServiceProvider _serviceProvider;

        /// <summary>True once a container has been built.</summary>
        public static bool IsBuilt => _serviceProvider != null;

        /// <summary>Builds a new container from the registrations the action adds.</summary>
        public static void Register(Action<IServiceCollection> registrations)
        {
            if (registrations == null) throw new ArgumentNullException(nameof(registrations));

            var services = new ServiceCollection();
            registrations(services);
            Build(services);
        }

        /// <summary>Builds a new container from the given collection and replaces the current one.</summary>
        public static void Build(IServiceCollection services)
        {
            if (services == null) throw new ArgumentNullException(nameof(services));

            var provider = services.BuildServiceProvider();
            ServiceProvider previous;
            lock (SyncRoot)
            {
                previous = _serviceProvider;
                _serviceProvider = provider;
            }
            previous?.Dispose();
        }

        public static T Resolve<T>()
        {
            return (T)Resolve(typeof(T));
        }

        public static object Resolve(Type serviceType)
        {
            var provider = _serviceProvider;
            if (provider == null)
            {
                throw new InvalidOperationException($"IocContainer is not built; cannot resolve {serviceType.FullName}");
            }
            return provider.GetRequiredService(serviceType);
        }

        /// <summary>Disposes the current container (and the singletons it created).</summary>
        public static void Reset()
        {
            ServiceProvider previous;
            lock (SyncRoot)
            {
                previous = _serviceProvider;
                _serviceProvider = null;
            }
            previous?.Dispose();
        }
    }
}
