using System.Collections.Generic;
using System.Reactive.Disposables;
using Autofac;

namespace Plugin.Sdk.V8.Interfaces
{
    /// <summary>
    /// The plugin's part in the SDK's start: its log tags, its registrations, and its start and stop.
    /// </summary>
    public interface IFrontPlugin
    {
        Dictionary<string, string> GetTags(IComponentContext context);
        void Configuration(ContainerBuilder builder);
        void Run(IContainer container, CompositeDisposable subscription);
        void Stop(IContainer container);
    }

    public interface IGeneralConstantsService
    {
        int PluginLicenseModuleId { get; }
        string IikoUserPin { get; }
        string ReleaseVersion { get; }
        string SentryDsn { get; }
        string ElkUrl { get; }
        string ProjectName { get; }
        string ReleaseType { get; }
    }
}
