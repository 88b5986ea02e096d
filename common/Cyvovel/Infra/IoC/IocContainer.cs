using Microsoft.Extensions.DependencyInjection;
using System;

namespace Cyvovel.Infra.IoC
{
    /// <summary>
    /// Process-wide service locator over Microsoft.Extensions.DependencyInjection. The composition
    /// code fills it before any engine object is created; objects that are built with "new" take
    /// their collaborators from it with Resolve. Registering again replaces the whole container.
    /// </summary>
    public static class IocContainer
    {
        private static ServiceProvider _serviceProvider;

        /// <summary>Builds a new container from the registrations the action adds.</summary>
        public static void Register(Action<IServiceCollection> registrations)
        {
            var services = new ServiceCollection();
            registrations(services);
            var previous = _serviceProvider;
            _serviceProvider = services.BuildServiceProvider();
            previous?.Dispose();
        }

        public static T Resolve<T>()
        {
            if (_serviceProvider == null)
            {
                throw new InvalidOperationException($"IocContainer is not built; cannot resolve {typeof(T).FullName}");
            }
            return _serviceProvider.GetRequiredService<T>();
        }
    }
}
