/*
 * Nancy bootstrapper that fills each request's TinyIoC container with the injected logger, front
 * API objects, credentials and convention-registered services.
 */
using Nancy;
using Nancy.TinyIoc;
using Plugin.App.Extensions;
using Serilog;
using System.Reflection;

namespace Plugin
{
    public class NancyBootstrapper : DefaultNancyBootstrapper
    {
        private readonly ILogger _logger;

        public NancyBootstrapper(ILogger logger)
        {
            _logger = logger;
        }

        protected override void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
            // Base first, keeping Nancy's default per-request registrations.
            base.ConfigureRequestContainer(container, context);

            // The logger goes first: AddIiko logs through it when the pin is refused.
            container.Register(_logger);
            // Runs for every request, so pin authentication repeats each time.
            container.AddIiko();
            container.RegisterServices(Assembly.GetExecutingAssembly());
        }
    }
}
