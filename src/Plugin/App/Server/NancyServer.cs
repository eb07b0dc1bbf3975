/*
 * Serves the injected Nancy bootstrapper's modules from a self-hosted HTTP listener at localhost
 * port 80. StartServer builds a host configuration, starts the host and logs the address. A
 * failure is logged and not rethrown. StopServer stops and then disposes the host that StartServer
 * stored.
 */
using System;
using Autofac;
using Plugin.App.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.UI;
using Serilog;
using Serilog.Context;

namespace Plugin.App.Server
{
    public sealed class NancyServer : INancyServer
    {
        private const string UriString = "http://localhost:80";

        /// <summary>
        /// Null until StartServer constructs the host; if Start then throws, it still holds the
        /// unstarted host.
        /// </summary>
        private Nancy.Hosting.Self.NancyHost _host;

        private readonly ILogger _logger;
        private readonly Nancy.Bootstrapper.INancyBootstrapper _bootstrapper;

        public NancyServer(Nancy.Bootstrapper.INancyBootstrapper bootstrapper, ILogger logger)
        {
            _bootstrapper = bootstrapper;
            _logger = logger;
        }

        public void StartServer()
        {
            try
            {
                // CreateAutomatically lets Nancy try to add the URL reservation itself rather than
                // fail when the address is not reserved.
                var configuration = new Nancy.Hosting.Self.HostConfiguration()
                {
                    UrlReservations =
                    {
                        CreateAutomatically = true
                    }
                };
                _host = new Nancy.Hosting.Self.NancyHost(new Uri(UriString), _bootstrapper, configuration);
                _host.Start();
                _logger.Information("Server started on {Uri}", UriString);
            }
            catch (Exception e)
            {
                // The exception is swallowed, so a failed start leaves the caller running without
                // the HTTP endpoint.
                _logger.Error(e, "Произошла ошибка при запуске сервера: {ErrorMessage}", e.Message);
            }
        }

        /// <summary>
        /// Any error is swallowed, including the one thrown when StartServer failed and _host is
        /// still null.
        /// </summary>
        public void StopServer()
        {
            try
            {
                _host.Stop();
                _host.Dispose();
            }
            catch (Exception)
            {
                // ignored
            }
        }
    }
}
