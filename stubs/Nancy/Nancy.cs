// Stand-in for Nancy (not served by the registry), written from the plugin's calls: modules with
// routes, the per-request bootstrapper and the dynamic query.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using Nancy.Bootstrapper;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Nancy.TinyIoc;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        NotFound = 404,
        InternalServerError = 500
    }

    public sealed class Request
    {
        public Request(string method, Uri url)
        {
            Method = method;
            Url = url;
            Query = new DynamicDictionary(url.ParseQuery());
        }

        public string Method { get; }
        public Uri Url { get; }
        public dynamic Query { get; }
    }

    public sealed class NancyContext
    {
        public NancyContext(Request request) => Request = request;

        public Request Request { get; }
    }

    /// <summary>
    /// A set of routes under one base path; a handler returns a Negotiator or an HttpStatusCode.
    /// </summary>
    public abstract class NancyModule
    {
        internal readonly List<(string Method, string Path, Func<dynamic, object> Action)> Routes = new List<(string, string, Func<dynamic, object>)>();
        private readonly string _modulePath;

        protected NancyModule(string modulePath) => _modulePath = modulePath;

        public NancyContext Context { get; internal set; }
        public Request Request => Context.Request;
        public Negotiator Negotiate => new Negotiator();

        public void Post(string path, Func<dynamic, object> action) => Routes.Add(("POST", _modulePath + path, action));

        public void Delete(string path, Func<dynamic, object> action) => Routes.Add(("DELETE", _modulePath + path, action));
    }

    /// <summary>
    /// Finds the modules of the loaded assemblies; each request gets its own container, from which
    /// the module is resolved.
    /// </summary>
    public class DefaultNancyBootstrapper : INancyBootstrapper
    {
        private readonly List<Type> _moduleTypes = AppDomain.CurrentDomain.GetAssemblies()
            .Where(assembly => assembly.GetReferencedAssemblies().Any(name => name.Name == typeof(NancyModule).Assembly.GetName().Name))
            .SelectMany(assembly => assembly.GetTypes())
            .Where(type => typeof(NancyModule).IsAssignableFrom(type) && !type.IsAbstract)
            .ToList();

        protected virtual void ConfigureRequestContainer(TinyIoCContainer container, NancyContext context)
        {
        }

        public object Handle(NancyContext context)
        {
            var container = new TinyIoCContainer();
            ConfigureRequestContainer(container, context);
            foreach (var moduleType in _moduleTypes)
            {
                var module = (NancyModule)container.Resolve(moduleType);
                module.Context = context;
                var route = module.Routes.FirstOrDefault(candidate => candidate.Method == context.Request.Method
                    && string.Equals(candidate.Path.TrimEnd('/'), context.Request.Url.AbsolutePath.TrimEnd('/'), StringComparison.OrdinalIgnoreCase));
                if (route.Action != null)
                    return route.Action(new DynamicDictionary(new Dictionary<string, string>()));
            }
            return HttpStatusCode.NotFound;
        }
    }
}

namespace Nancy.Bootstrapper
{
    public interface INancyBootstrapper
    {
        /// <summary>
        /// Runs the request's route and returns what its handler returned.
        /// </summary>
        object Handle(NancyContext context);
    }
}

namespace Nancy.Extensions
{
    public static class UriExtensions
    {
        /// <summary>
        /// The query's names and values, unescaped; a name given twice keeps its last value.
        /// </summary>
        public static Dictionary<string, string> ParseQuery(this Uri url)
        {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in url.Query.TrimStart('?').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries).Select(pair => pair.Split(new[] { '=' }, 2)))
                values[Uri.UnescapeDataString(pair[0])] = pair.Length > 1 ? Uri.UnescapeDataString(pair[1]) : "";
            return values;
        }
    }
}

namespace Nancy.ModelBinding
{
    /// <summary>
    /// Named values read as dynamic members; a missing name gives a value without HasValue.
    /// </summary>
    public sealed class DynamicDictionary : DynamicObject
    {
        private readonly IDictionary<string, string> _values;

        public DynamicDictionary(IDictionary<string, string> values) => _values = values;

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            _values.TryGetValue(binder.Name, out var value);
            result = new DynamicDictionaryValue(value);
            return true;
        }
    }

    public sealed class DynamicDictionaryValue
    {
        private readonly string _value;

        public DynamicDictionaryValue(string value) => _value = value;

        public bool HasValue => _value != null;

        public static implicit operator string(DynamicDictionaryValue value) => value._value;

        public static implicit operator bool(DynamicDictionaryValue value) => bool.Parse(value._value);
    }
}

namespace Nancy.Responses.Negotiation
{
    public sealed class MediaRange
    {
        private readonly string _range;

        public MediaRange(string range) => _range = range;

        public override string ToString() => _range;
    }

    /// <summary>
    /// The reply a handler builds: its status, content type and body.
    /// </summary>
    public sealed class Negotiator
    {
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;
        public MediaRange MediaRange { get; private set; }
        public object Model { get; private set; }

        public Negotiator WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public Negotiator WithMediaRangeModel(MediaRange mediaRange, object model)
        {
            MediaRange = mediaRange;
            Model = model;
            return this;
        }
    }
}
