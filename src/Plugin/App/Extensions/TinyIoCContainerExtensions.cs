/*
 * Registers services into a TinyIoC container and adds the front API objects and user credentials.
 * RegisterServices scans an assembly and picks a registration key for each class by naming
 * convention. AddIiko registers the PluginContext objects, then authenticates by pin. If
 * authentication fails, GetCredentials resolves a Serilog.ILogger from the same container, so a
 * logger must already be registered there.
 */
using Nancy.TinyIoc;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using System;
using System.Linq;
using System.Reflection;

namespace Plugin.App.Extensions
{
    /// <summary>
    /// Расширение для добавления сервисов
    /// </summary>
    public static class TinyIoCContainerExtensions
    {
        /// <summary>
        /// Добавление сервисов
        /// </summary>
        /// <param name="container">Контейнер</param>
        /// <param name="assembly">Сборка, в которой находятся сервисы</param>
        /// <returns>Контейнер</returns>
        public static TinyIoCContainer RegisterServices(this TinyIoCContainer container, Assembly assembly)
        {
            // Only public, concrete classes whose name ends in "Service" are taken; abstract bases
            // such as BaseConfigurationService are skipped.
            var serviceTypes = assembly
                .GetExportedTypes()
                .Where(type => type.Name.EndsWith("Service") &&
                               !type.IsAbstract &&
                               !type.IsInterface);

            foreach (var serviceType in serviceTypes)
            {
                // The interface name must match exactly; for example, GeneralConstantsService
                // matches IGeneralConstantsService, while a class that has only other interfaces
                // falls through to the base-type check.
                var serviceInterface = serviceType
                    .GetInterfaces()
                    .FirstOrDefault(type => type.Name == $"I{serviceType.Name}");

                if (serviceInterface != null)
                {
                    container.Register(serviceInterface, serviceType);

                    // Skips the base-type check, so a class with a matching interface is
                    // registered only under that interface.
                    continue;
                }

                var baseServiceType = serviceType.BaseType;

                // Only the direct base is checked, and StartsWith also matches generic names such
                // as BaseConfigurationService`1; resolving that base type then yields this one
                // shared instance.
                if (baseServiceType != null && baseServiceType.Name.StartsWith("BaseConfigurationService"))
                {
                    container
                        .Register(baseServiceType, serviceType)
                        .AsSingleton();
                }
            }
            
            // Returned so the calls can be chained.
            return container;
        }

        /// <summary>
        /// Добавление внешних сервисов IIKO
        /// </summary>
        /// <param name="container">Контейнер</param>
        /// <returns>Контейнер</returns>
        public static TinyIoCContainer AddIiko(this TinyIoCContainer container)
        {
            container.Register(PluginContext.Services);
            container.Register(PluginContext.Licensing);
            container.Register(PluginContext.Operations);
            container.Register(PluginContext.Integration);
            container.Register(PluginContext.Notifications);

            // Runs after the front API registrations, so authentication happens once they are in
            // place.
            var credentials = GetCredentials(container);

            container.Register(credentials);

            return container;
        }

        /// <summary>
        /// Returns the user for the pin, or null after logging any exception from authentication.
        /// </summary>
        private static ICredentials GetCredentials(TinyIoCContainer container)
        {
            var pin = "<user-pin>";
            try
            {
                return PluginContext.Operations.AuthenticateByPin(pin);
            }
            catch (Exception exception)
            {
                container.Resolve<Serilog.ILogger>().Error(exception, "Не найден пользователь с заданным пином.");

                return null;
            }
        }
    }
}
