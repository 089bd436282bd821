/*
 * Wires the LANRAVEL plugin into an Autofac container and starts it.
 * RegisterLanravelCoreDependencies runs on the builder first. OnRun is then called on the built
 * container: it registers the payment processor with the front API and runs the terminal-group
 * registration check. Services, handlers and the processor are single instances, so the processor
 * resolved in OnRun is the same object that IPaymentProcessor consumers receive.
 */
using Autofac;
using Lanravel.Client.Clients;
using Lanravel.Client.Interfaces;
using Lanravel.Client.Models;
using Lanravel.Core.Handlers;
using Lanravel.Core.Interfaces;
using Lanravel.Core.Services;
using Lanravel.Core.Workers;
using Plugin.App.Processors;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Services;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Serilog;

namespace Lanravel.Core.Extensions
{
    /// <summary>
    /// Методы расширения аутофак
    /// </summary>
    public static class DependenciesExtensions
    {
        public static void RegisterLanravelCoreDependencies<TViewService>(this ContainerBuilder builder) 
            where TViewService : class, IViewService
        {
            builder.RegisterType<LanravelClient>().As<ILanravelClient>().SingleInstance();
            builder.RegisterType<LoyaltyService>().As<ILoyaltyService>().SingleInstance();
            builder.RegisterType<LanravelSberService>().As<ILanravelSberService>().SingleInstance();
            builder.RegisterType<RegistrationService>().As<IRegistrationService>().SingleInstance();
            builder.RegisterType<PaymentService>().As<IPaymentService>().SingleInstance();
            builder.RegisterType<TViewService>().As<IViewService>().SingleInstance();

            // Registered both as IWorker and as its own type, so it can be resolved through the
            // worker service or directly, and both routes yield the one shared instance.
            builder.RegisterType<LanravelConfirmationWorker>().As<IWorker>().AsSelf().SingleInstance();

            // Each handler subscribes to front events in its constructor, so it starts listening
            // only once the container creates it, and as a single instance it subscribes once.
            builder.RegisterType<NavigatingHandler>().As<IEventsHandler>().AsSelf().SingleInstance();
            builder.RegisterType<BarcodeScanLanravelHandler>().As<IEventsHandler>().AsSelf().SingleInstance();
            builder.RegisterType<ManualCheckInHandler>().As<IEventsHandler>().AsSelf().SingleInstance();
            builder.RegisterType<PaymentScreenNavigationHandler>().As<IEventsHandler>().AsSelf().SingleInstance();

            builder
                .RegisterType<LanravelConfigurationService>()
                .As<ConfigurationService<LanravelConfig>>()
                .SingleInstance();

            // Registered per dependency, so ConfigurationService.Get is called again on every
            // resolution instead of the first result being kept.
            builder
                .Register(context => context.Resolve<ConfigurationService<LanravelConfig>>().Get())
                .InstancePerDependency()
                .As<LanravelConfig>();

            builder.RegisterType<LanravelPaymentProcessor>()
                .As<IPaymentProcessor>()
                .AsSelf()
                .SingleInstance();

            // OnActivated runs once, after the single instance is created, and sets a default of
            // the Connectors cache type, not public, for external data. Individual calls can still
            // pass their own options, as the refund marker does.
            builder.RegisterType<ExternalDataService>()
                .As<IExternalDataService>()
                .SingleInstance()
                .OnActivated(x => x.Instance.DefaultExternalDataCacheOptions = new ExternalDataCacheOptions
                {
                    CacheType = CacheType.Connectors,
                    IsPublic = false
                });
        }

        /// <summary>
        /// OnRun
        /// </summary>
        /// <param name="container"></param>
        /// <param name="subscription"></param>
        public static void OnRun(this IContainer container, System.Reactive.Disposables.CompositeDisposable subscription)
        {
            var logger = container.Resolve<ILogger>();
            var paymentProcessor = container.Resolve<LanravelPaymentProcessor>();

            try
            {
                // The disposable returned by the front API is added to the caller's composite,
                // which ties the payment system registration to that composite's lifetime.
                subscription.Add(PluginContext.Operations.RegisterPaymentSystem(paymentProcessor));
                logger.Information("Payment processor {ProcessorName} was registered.", paymentProcessor.GetType().Name);
            }
            catch (System.Exception ex)
            {
                // The error is logged and swallowed, so the registration check below still runs
                // when the processor could not be registered.
                logger.Error(ex, "Error registering payment processor {ProcessorName}", paymentProcessor.GetType().Name);
            }

            // This runs synchronously and can block the calling thread in a retry loop until the
            // terminal group is registered.
            container.Resolve<IRegistrationService>().CheckRegistration();
        }
    }
}
