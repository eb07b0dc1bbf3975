// Stand-in for the terminal's plugin API (Resto.Front.Api): what the host hands a plugin. The host
// (the example or a test) sets it up from a data file with PluginContext.Load.
using System;
using System.IO;
using Newtonsoft.Json;
using Resto.Front.Api.Data;

namespace Resto.Front.Api
{
    public interface IFrontPlugin : IDisposable
    {
    }

    public interface IHostServices
    {
    }

    public interface ILicensingService
    {
    }

    public interface IIntegrationService
    {
    }

    public interface INotificationService
    {
    }

    /// <summary>
    /// The host's services that the plugin only registers.
    /// </summary>
    internal sealed class HostService : IHostServices, ILicensingService, IIntegrationService, INotificationService
    {
    }

    /// <summary>
    /// The host's log, written to the console.
    /// </summary>
    public sealed class ConsoleLog
    {
        public void Info(string message) => Console.WriteLine("[host] INFO " + message);

        public void Warn(string message) => Console.WriteLine("[host] WARN " + message);

        public void Error(string message, Exception exception) => Console.WriteLine("[host] ERROR " + message + Environment.NewLine + exception);
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; private set; }
        public static IHostServices Services { get; private set; }
        public static ILicensingService Licensing { get; private set; }
        public static IIntegrationService Integration { get; private set; }
        public static INotificationService Notifications { get; private set; }
        public static ConsoleLog Log { get; } = new ConsoleLog();

        /// <summary>
        /// Sets up the terminal from its JSON data file (shape: TerminalData), as the host does
        /// before it loads a plugin.
        /// </summary>
        public static void Load(string dataFile)
        {
            Operations = new Terminal(JsonConvert.DeserializeObject<TerminalData>(File.ReadAllText(dataFile)));
            var host = new HostService();
            Services = host;
            Licensing = host;
            Integration = host;
            Notifications = host;
        }
    }
}

namespace Resto.Front.Api.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginLicenseModuleIdAttribute : Attribute
    {
        public PluginLicenseModuleIdAttribute(int moduleId) => ModuleId = moduleId;

        public int ModuleId { get; }
    }
}

namespace Resto.Front.Api.Attributes.JetBrains
{
    /// <summary>
    /// Marks a type that is used only through reflection, such as a data file's shape.
    /// </summary>
    [AttributeUsage(AttributeTargets.All)]
    public sealed class UsedImplicitlyAttribute : Attribute
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
    }
}

namespace Resto.Front.Api.Exceptions
{
    /// <summary>
    /// Thrown when an entity is being edited elsewhere.
    /// </summary>
    public class EntityAlreadyInUseException : Exception
    {
    }

    /// <summary>
    /// Thrown when an operation breaks one of the terminal's rules.
    /// </summary>
    public class ConstraintViolationException : Exception
    {
        public ConstraintViolationException(string message) : base(message)
        {
        }
    }
}
