using Plugin.App.Services;
using Plugin.Sdk.V8.Extensions.Builder;
using Plugin.Sdk.V8.Extensions.Container;
using Plugin.Sdk.V8.Interfaces;
using Plugin.Sdk.V8.Wpf.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Attributes;
using Serilog;
using System;
using System.Reactive.Disposables;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Plugin
{
    /// <summary>
    /// Точка входа в плагин, которая выполняется при инициализации
    /// </summary>
    [PluginLicenseModuleId(GeneralConstantsService.PluginLicense)]
    public sealed class EntryPoint : Resto.Front.Api.IFrontPlugin
    {
        /// <summary>
        /// Stays null if construction throws before Build; Dispose then logs the resulting errors
        /// instead of crashing.
        /// </summary>
        private readonly Autofac.IContainer _container;
        private readonly Plugin.Sdk.V8.Interfaces.IFrontPlugin _frontPlugin;
        /// <summary>
        /// Owns every worker, handler and processor subscription added during container setup;
        /// disposed last in Dispose.
        /// </summary>
        private readonly CompositeDisposable _subscription;

        public EntryPoint()
        {
            // Any startup failure is logged rather than thrown, so the terminal keeps running
            // without the plugin.
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                _subscription = new CompositeDisposable();

                _frontPlugin = new FrontPlugin();

                // Order matters: registrations come before Build, the locator and lifetime scope
                // are set before precreated components resolve, and RunPlugin starts the server
                // last.
                _container = 
                    new Autofac.ContainerBuilder()
                        .AddIiko()
                        .AddLogger(() => new LoggerConfiguration(), _frontPlugin.GetTags)
                        .AddAndRegisterWorkers(assembly, _subscription)
                        .AddAndRegisterHandlers(assembly, _subscription)
                        .AddGeneralConstantsService<GeneralConstantsService>()
                        .AddAndRegisterPaymentProcessors(assembly, _subscription)
                        .AddAndRegisterChequeTaskProcessor(assembly, _subscription)
                        .RegisterScreens(assembly)
                        .RegisterServices(assembly)
                        .AddPluginConfigurations(_frontPlugin)
                        .Build();
                // Assigned before the steps below, so Dispose still disposes it if one of them
                // throws.
                _container
                        .SetContainerToLocator(Plugin.Sdk.V8.Wpf.PluginContext.SetContainer)
                        .SetReactiveLifetimeScope()
                        .CreateAllWithPrecreationAttribute()
                        .RunPlugin(_frontPlugin, _subscription);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.Message, exception);
            }
        }

        /// <summary>
        /// Stops the server first, then the container, then subscriptions; each step has its own
        /// try so one failure does not skip the rest.
        /// </summary>
        public void Dispose()
        {
            try
            {
                _frontPlugin.Stop(_container);
            }
            catch (InvalidComObjectException badCom)
            {
                // Игнорируем ошибку при выходе по кнопке Закрыть
                // (приложение уже закрывается, а мы пытаемся остановить плагин)
                PluginContext.Log.Warn(badCom.Message);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.Message, exception);
            }
            
            // Disposing the container also disposes the singletons it created, such as the server
            // and cache.
            try
            {
                _container.Dispose();
            }
            catch (InvalidComObjectException badCom)
            {
                // Игнорируем ошибку при выходе по кнопке Закрыть
                // (приложение уже закрывается, а мы пытаемся остановить плагин)
                PluginContext.Log.Warn(badCom.Message);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.Message, exception);
            }

            try
            {
                _subscription.Dispose();
            }
            catch (InvalidComObjectException badCom)
            {
                // Игнорируем ошибку при выходе по кнопке Закрыть
                // (приложение уже закрывается, а мы пытаемся остановить плагин)
                PluginContext.Log.Warn(badCom.Message);
            }
            catch (Exception exception)
            {
                PluginContext.Log.Error(exception.Message, exception);
            }

            // Flushes buffered log events before the host unloads the plugin.
            Log.CloseAndFlush();
            PluginContext.Log.Info("Plugin stopped.");
        }
    }
}
