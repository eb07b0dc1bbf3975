/*
 * Gives fixed plugin settings through IGeneralConstantsService: licence module id, user pin,
 * release version and type, project name and monitoring endpoints.
 */
using System;
using Plugin.Sdk.V8.Interfaces;

namespace Plugin.App.Services
{
    public sealed class GeneralConstantsService : IGeneralConstantsService
    {
        /// <summary>
        /// Constants, so EntryPoint can use the licence id in its attribute.
        /// </summary>
        public const int PluginLicense = 21016318;
        public const string Version = "0.2.1.6";

        public int PluginLicenseModuleId => PluginLicense;
        public string IikoUserPin => "<user-pin>";
        public string ReleaseVersion => Version;

        public string SentryDsn => "https://<sentry-key>@sentry.braleria.example/100";
        public string ElkUrl => "https://crm4rest.elk.braleria.example";
        public string ProjectName => "iiko-braleria-testing-platform";
        public string ReleaseType => "dev";
    }
}
