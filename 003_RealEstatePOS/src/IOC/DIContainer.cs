/*
 * Builds the shared TinyIoC container on first use of Instance.Value and registers the four
 * services as singletons, so every resolve of an interface returns one instance.
 */
using System;
using TinyIoC;

namespace RealEstatePOS.IOC
{
    class DIContainer
    {
        /// <summary>
        /// Lazy runs these registrations once even if several threads read Value first.
        /// </summary>
        public static Lazy<TinyIoCContainer> Instance = new Lazy<TinyIoCContainer>(() =>
        {
            var container = TinyIoCContainer.Current;

            container.Register<ILicenseService, LicenseService>().AsSingleton();
            container.Register<IConfigService, RegistryConfigService>().AsSingleton();
            container.Register<IAppStateService, AppStateService>().AsSingleton();
            container.Register<IDbService, DbService>().AsSingleton();

            return container;
        });
    }
}
