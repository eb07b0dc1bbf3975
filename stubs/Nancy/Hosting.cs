// Stand-in for Nancy.Hosting.Self and Nancy's TinyIoC (not served by the registry), written from
// the plugin's calls; a TCP listener takes the requests.
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Nancy.Responses.Negotiation;

namespace Nancy.Hosting.Self
{
    public sealed class HostConfiguration
    {
        public UrlReservations UrlReservations { get; } = new UrlReservations();
    }

    /// <summary>
    /// Kept as a setting only: no URL reservation is needed here.
    /// </summary>
    public sealed class UrlReservations
    {
        public bool CreateAutomatically { get; set; }
    }

    /// <summary>
    /// Listens on the base address's port (loopback for a local address) and answers one request
    /// at a time through the bootstrapper, closing each connection after its reply. A plain TCP
    /// listener, since HttpListener here refuses a POST that has no Content-Length.
    /// </summary>
    public sealed class NancyHost : IDisposable
    {
        private readonly Uri _baseUri;
        private readonly INancyBootstrapper _bootstrapper;
        private readonly TcpListener _listener;

        public NancyHost(Uri baseUri, INancyBootstrapper bootstrapper, HostConfiguration configuration)
        {
            _baseUri = baseUri;
            _bootstrapper = bootstrapper;
            _listener = new TcpListener(baseUri.IsLoopback ? IPAddress.Loopback : IPAddress.Any, baseUri.Port);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Stop() => _listener.Stop();

        public void Dispose() => _listener.Stop();

        private async Task Listen()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // stopped
                }
                using (client)
                {
                    try
                    {
                        Respond(client.GetStream());
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Reads the request line and headers (a body is not read: no route takes one) and writes
        /// the handler's status, content type and body.
        /// </summary>
        private void Respond(Stream stream)
        {
            var reader = new StreamReader(stream, Encoding.ASCII);
            var requestLine = (reader.ReadLine() ?? "").Split(' ');
            while (!string.IsNullOrEmpty(reader.ReadLine()))
            {
            }

            object result;
            try
            {
                result = _bootstrapper.Handle(new NancyContext(new Request(requestLine[0], new Uri(_baseUri, requestLine[1]))));
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
                result = HttpStatusCode.InternalServerError;
            }

            var negotiator = result as Negotiator;
            var status = negotiator?.StatusCode ?? (HttpStatusCode)result;
            var body = Encoding.UTF8.GetBytes(negotiator?.Model?.ToString() ?? "");
            var head = Encoding.ASCII.GetBytes($"HTTP/1.1 {(int)status} {status}\r\n"
                + (negotiator?.Model != null ? $"Content-Type: {negotiator.MediaRange}\r\n" : "")
                + $"Content-Length: {body.Length}\r\nConnection: close\r\n\r\n");
            stream.Write(head, 0, head.Length);
            stream.Write(body, 0, body.Length);
        }
    }
}

namespace Nancy.TinyIoc
{
    /// <summary>
    /// Registrations by type; an unregistered concrete type is built through its widest
    /// constructor, each parameter resolved in turn.
    /// </summary>
    public sealed class TinyIoCContainer
    {
        private readonly Dictionary<Type, Func<object>> _factories = new Dictionary<Type, Func<object>>();

        public RegisterOptions Register(Type registerType, Type registerImplementation)
        {
            _factories[registerType] = () => Construct(registerImplementation);
            return new RegisterOptions(this, registerType);
        }

        /// <summary>
        /// The instance may be null; it is then what resolving T gives.
        /// </summary>
        public void Register<T>(T instance) where T : class => _factories[typeof(T)] = () => instance;

        public T Resolve<T>() => (T)Resolve(typeof(T));

        public object Resolve(Type type)
        {
            if (_factories.TryGetValue(type, out var factory))
                return factory();
            if (type.IsAbstract || type.IsInterface)
                throw new InvalidOperationException($"Unable to resolve {type}: it is not registered.");
            return Construct(type);
        }

        private object Construct(Type type)
        {
            var constructor = type.GetConstructors().OrderByDescending(candidate => candidate.GetParameters().Length).First();
            return constructor.Invoke(constructor.GetParameters().Select(parameter => Resolve(parameter.ParameterType)).ToArray());
        }

        public sealed class RegisterOptions
        {
            private readonly TinyIoCContainer _container;
            private readonly Type _registerType;

            internal RegisterOptions(TinyIoCContainer container, Type registerType)
            {
                _container = container;
                _registerType = registerType;
            }

            /// <summary>
            /// Every resolve of the type then gives the one instance made at the first.
            /// </summary>
            public RegisterOptions AsSingleton()
            {
                var instance = new Lazy<object>(_container._factories[_registerType]);
                _container._factories[_registerType] = () => instance.Value;
                return this;
            }
        }
    }
}
