/*
 * Runs on an Autofac container after it is built, each step returning the container so the steps
 * chain. The steps hand it to a caller's setter, keep it as the scope for reactive subscriptions,
 * resolve at once each component whose class has PrecreationAttribute, and call the plugin's Run
 * with the shared CompositeDisposable. A static also keeps the container for WPF views, and
 * *Screen classes are registered without joining any subscription. These statics are process-wide,
 * so setting them again replaces the earlier container.
 */
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reflection;
using Autofac;
using Autofac.Core;
using Plugin.Sdk.V8.Interfaces;

namespace Plugin.Sdk.V8
{
    /// <summary>
    /// Marks a component that is made as soon as the container is built.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.V8.Extensions.Container
{
    public static class ContainerExtensions
    {
        /// <summary>
        /// The scope that the SDK's subscriptions resolve from.
        /// </summary>
        public static ILifetimeScope ReactiveLifetimeScope { get; private set; }

        public static IContainer SetContainerToLocator(this IContainer container, Action<IContainer> setContainer)
        {
            setContainer(container);
            return container;
        }

        public static IContainer SetReactiveLifetimeScope(this IContainer container)
        {
            // The scope is the root container itself, not a child scope.
            ReactiveLifetimeScope = container;
            return container;
        }

        public static IContainer CreateAllWithPrecreationAttribute(this IContainer container)
        {
            foreach (var registration in container.ComponentRegistry.Registrations.Where(registration => registration.Activator.LimitType.GetCustomAttribute<PrecreationAttribute>() != null))
                container.Resolve(registration.Services.OfType<TypedService>().First().ServiceType);
            return container;
        }

        public static IContainer RunPlugin(this IContainer container, IFrontPlugin plugin, CompositeDisposable subscription)
        {
            plugin.Run(container, subscription);
            return container;
        }
    }
}

namespace Plugin.Sdk.V8.Wpf
{
    /// <summary>
    /// Keeps the plugin's container for the views that resolve from it.
    /// </summary>
    public static class PluginContext
    {
        public static IContainer Container { get; private set; }

        public static void SetContainer(IContainer container) => Container = container;
    }
}

namespace Plugin.Sdk.V8.Wpf.Extensions
{
    public static class ScreenExtensions
    {
        public static ContainerBuilder RegisterScreens(this ContainerBuilder builder, Assembly assembly)
            => Registration.RegisterBySuffix(builder, assembly, "Screen", null);
    }
}
