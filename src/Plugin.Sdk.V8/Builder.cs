/*
 * Fills an Autofac ContainerBuilder with the terminal's host services, the credentials of the
 * constants' user, a Serilog console logger, the plugin's constants service and the assembly's
 * classes picked by the ending of their names. Each extension returns the same builder, so the
 * calls chain. AddIiko and AddLogger resolve IGeneralConstantsService only when their component is
 * first made, so AddGeneralConstantsService must be among the registrations by the time the
 * container resolves them. Workers, handlers and payment and cheque processors share
 * RegisterBySuffix, which puts each IDisposable instance into the given CompositeDisposable when
 * it is made.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Plugin.Sdk.V8.Interfaces;
using PluginContext = Resto.Front.Api.PluginContext;
using Serilog;

namespace Plugin.Sdk.V8
{
    internal static class Registration
    {
        /// <summary>
        /// Registers the assembly's classes whose name ends with the suffix, one instance each;
        /// those that are IDisposable join the subscription when made.
        /// </summary>
        internal static ContainerBuilder RegisterBySuffix(ContainerBuilder builder, Assembly assembly, string suffix, CompositeDisposable subscription)
        {
            // Exported types are only the public ones, and interfaces are not classes, so neither
            // is taken: for the suffix "Worker", a public OrderWorker is taken, while an abstract
            // BaseWorker is skipped.
            foreach (var type in assembly.GetExportedTypes().Where(type => type.Name.EndsWith(suffix) && type.IsClass && !type.IsAbstract))
            {
                // Resolving the class or any interface it implements gives the one shared
                // instance, so OnActivated runs once per type and the instance joins the
                // subscription once.
                var registration = builder.RegisterType(type).AsSelf().AsImplementedInterfaces().SingleInstance();
                // A null subscription, as screens pass, adds no activation hook.
                if (subscription != null && typeof(IDisposable).IsAssignableFrom(type))
                    registration.OnActivated(args => subscription.Add((IDisposable)args.Instance));
            }
            return builder;
        }
    }
}

namespace Plugin.Sdk.V8.Extensions.Builder
{
    public static class ContainerBuilderExtensions
    {
        /// <summary>
        /// Registers the host's services, and the credentials of the user with the constants' pin,
        /// authenticated when they are first resolved.
        /// </summary>
        public static ContainerBuilder AddIiko(this ContainerBuilder builder)
        {
            // The static properties are read when AddIiko runs, so PluginContext must already be
            // set up. Each is registered under its declared type, such as IHostServices.
            builder.RegisterInstance(PluginContext.Services);
            builder.RegisterInstance(PluginContext.Licensing);
            builder.RegisterInstance(PluginContext.Operations);
            builder.RegisterInstance(PluginContext.Integration);
            builder.RegisterInstance(PluginContext.Notifications);
            // No lifetime is set, so Autofac's default applies: every resolve authenticates by the
            // pin again and gives new credentials.
            builder.Register(context => PluginContext.Operations.AuthenticateByPin(context.Resolve<IGeneralConstantsService>().IikoUserPin));
            return builder;
        }

        /// <summary>
        /// Registers one console logger, tagged with the plugin's tags and the constants' project
        /// and release; it is also Serilog's static Log.Logger.
        /// </summary>
        public static ContainerBuilder AddLogger(this ContainerBuilder builder, Func<LoggerConfiguration> configuration, Func<IComponentContext, Dictionary<string, string>> tags)
        {
            // Runs once, on the first resolve of ILogger, since the registration is a single
            // instance.
            builder.Register(context =>
            {
                var constants = context.Resolve<IGeneralConstantsService>();
                // Calls the factory on each run, so it must return a fresh LoggerConfiguration.
                var loggerConfiguration = configuration()
                    .Enrich.WithProperty("ProjectName", constants.ProjectName)
                    .Enrich.WithProperty("ReleaseVersion", constants.ReleaseVersion)
                    .Enrich.WithProperty("ReleaseType", constants.ReleaseType);
                // The plugin's tags come from the same component context, so they can use other
                // resolved services.
                foreach (var tag in tags(context))
                    loggerConfiguration.Enrich.WithProperty(tag.Key, tag.Value);
                // Until ILogger is first resolved, Serilog's static Log.Logger is its default
                // silent logger, so static Log calls made earlier write nothing.
                return Log.Logger = loggerConfiguration.WriteTo.Console().CreateLogger();
            }).As<ILogger>().SingleInstance();
            return builder;
        }

        public static ContainerBuilder AddGeneralConstantsService<T>(this ContainerBuilder builder) where T : IGeneralConstantsService
        {
            // One instance of T backs every resolve of the constants service.
            builder.RegisterType<T>().As<IGeneralConstantsService>().SingleInstance();
            return builder;
        }

        /// <summary>
        /// Registers the assembly's *Service classes as their interface "I" + name, or else, for a
        /// BaseConfigurationService, as that base type, one instance only.
        /// </summary>
        public static ContainerBuilder RegisterServices(this ContainerBuilder builder, Assembly assembly)
        {
            // Only public, concrete classes whose names end in Service are considered.
            foreach (var serviceType in assembly.GetExportedTypes().Where(type => type.Name.EndsWith("Service") && !type.IsAbstract && !type.IsInterface))
            {
                // The match is by exact name: OrderService is registered as IOrderService, a new
                // instance per resolve, and the class itself is not registered.
                var serviceInterface = serviceType.GetInterfaces().FirstOrDefault(type => type.Name == $"I{serviceType.Name}");
                if (serviceInterface != null)
                    builder.RegisterType(serviceType).As(serviceInterface);
                else if (serviceType.BaseType != null && serviceType.BaseType.Name.StartsWith("BaseConfigurationService"))
                    builder.RegisterType(serviceType).As(serviceType.BaseType).SingleInstance();
            }
            return builder;
        }

        public static ContainerBuilder AddPluginConfigurations(this ContainerBuilder builder, IFrontPlugin plugin)
        {
            // Autofac gives the last registration of a service as its default, so the plugin's
            // registrations here override earlier ones for the same service and are overridden by
            // later ones.
            plugin.Configuration(builder);
            return builder;
        }

        /// <summary>
        /// Each of these four registers its suffix's classes as single instances that join the
        /// subscription when made.
        /// </summary>
        public static ContainerBuilder AddAndRegisterWorkers(this ContainerBuilder builder, Assembly assembly, CompositeDisposable subscription)
            => Registration.RegisterBySuffix(builder, assembly, "Worker", subscription);

        public static ContainerBuilder AddAndRegisterHandlers(this ContainerBuilder builder, Assembly assembly, CompositeDisposable subscription)
            => Registration.RegisterBySuffix(builder, assembly, "Handler", subscription);

        public static ContainerBuilder AddAndRegisterPaymentProcessors(this ContainerBuilder builder, Assembly assembly, CompositeDisposable subscription)
            => Registration.RegisterBySuffix(builder, assembly, "PaymentProcessor", subscription);

        public static ContainerBuilder AddAndRegisterChequeTaskProcessor(this ContainerBuilder builder, Assembly assembly, CompositeDisposable subscription)
            => Registration.RegisterBySuffix(builder, assembly, "ChequeTaskProcessor", subscription);
    }
}
