/*
 * Defines the plugin's lifecycle: Configuration adds an in-memory cache, the order module, the
 * Nancy server and its bootstrapper to Autofac. Run starts the server, and Stop stops it.
 */
using Autofac;
using LazyCache;
using Nancy.Bootstrapper;
using Plugin.App.Interfaces;
using Plugin.App.Server;
using Plugin.Sdk.V8.Interfaces;
using System.Collections.Generic;
using System.Reactive.Disposables;

namespace Plugin
{
    public class FrontPlugin : IFrontPlugin
    {
        /// <summary>
        /// Empty, so the logger gets no extra tags.
        /// </summary>
        public Dictionary<string, string> GetTags(IComponentContext context) 
            => new Dictionary<string, string>();

        public void Configuration(ContainerBuilder builder)
        {
            builder
                .Register(context => new CachingService())
                .As<IAppCache>()
                .SingleInstance();

            builder.RegisterType<OrderModule>();
            // Singletons, so Stop resolves the same server instance that Run started.
            builder.RegisterType<NancyServer>().As<INancyServer>().SingleInstance();
            builder.RegisterType<NancyBootstrapper>().As<INancyBootstrapper>().SingleInstance();
        }

        public void Run(IContainer container, CompositeDisposable subscription)
        {
            container.Resolve<INancyServer>().StartServer();
        }

        public void Stop(IContainer container)
        {
            container.Resolve<INancyServer>().StopServer();
        }
    }
}
