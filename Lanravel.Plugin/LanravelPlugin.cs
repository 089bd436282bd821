/*
 * Bootstraps the plugin inside the front host. The constructor gathers host terminal data and
 * opens a file log in the configs directory. It then builds an Autofac container with the front
 * API services, default credentials, logger, cache and terminal info, and resolves every
 * IEventsHandler and the IWorker so that they are created. The logger, the container and whatever
 * OnRun registers are all collected in one CompositeDisposable, so Dispose tears them down
 * together.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Disposables;
using Autofac;
using LazyCache;
using Lanravel.Core.Extensions;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Resto.Front.Api;
using Resto.Front.Api.Data.Security;
using Serilog;

namespace Lanravel.Core
{
    /// <summary>
    /// Точка входа плагина LANRAVEL: iikoFront создаёт его при запуске и освобождает при остановке.
    /// </summary>
    public sealed class LanravelPlugin : IFrontPlugin
    {
        /// <summary>
        /// Owns everything the plugin must release; disposing it once frees the logger, the
        /// container and the items OnRun adds.
        /// </summary>
        private readonly CompositeDisposable _subscription = new CompositeDisposable();

        public LanravelPlugin()
        {
            // Must run before the logger is built, because the log file path comes from the
            // configs directory it reports.
            var terminalInfo = GetGeneralTerminalInfo();
            var logger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(terminalInfo.ConfigsDirectoryPath, "lanravel.log"))
                .CreateLogger();
            _subscription.Add(logger);

            var builder = new ContainerBuilder();
            builder.RegisterLanravelCoreDependencies<ViewService>();
            builder.RegisterInstance(PluginContext.Operations).As<IOperationService>();
            builder.RegisterInstance(PluginContext.Notifications).As<INotificationService>();
            // Credentials are fetched once, at construction, and the same instance is handed to
            // every consumer.
            builder.RegisterInstance(PluginContext.Operations.GetDefaultCredentials()).As<ICredentials>();
            builder.RegisterInstance(logger).As<ILogger>();
            builder.RegisterInstance(new CachingService()).As<IAppCache>();
            builder.RegisterInstance(terminalInfo);
            var container = builder.Build();
            _subscription.Add(container);

            // Resolved only so the instances get constructed; the results are discarded, and the
            // container keeps ownership of them.
            container.Resolve<IEnumerable<IEventsHandler>>();
            container.Resolve<IWorker>();
            // Receives the shared CompositeDisposable, so anything it adds there is released by
            // Dispose along with the container.
            container.OnRun(_subscription);
        }

        private static GeneralTerminalInfo GetGeneralTerminalInfo()
        {
            // The terminal and its group are dereferenced directly. The restaurant is read with ?.
            // so a missing restaurant leaves every restaurant field null.
            var hostTerminal = PluginContext.Operations.GetHostTerminal();
            var hostTerminalsGroup = PluginContext.Operations.GetHostTerminalsGroup();
            var hostRestaurant = PluginContext.Operations.GetHostRestaurant();
            return new GeneralTerminalInfo
            {
                TerminalId = hostTerminal.Id,
                TerminalName = hostTerminal.Name,
                TerminalsGroupId = hostTerminalsGroup.Id,
                TerminalsGroupName = hostTerminalsGroup.Name,
                RestaurantName = hostRestaurant?.Name,
                CompanyName = hostRestaurant?.CompanyName,
                RestaurantAddress = hostRestaurant?.Address,
                RestaurantCrmId = hostRestaurant?.CrmId,
                RestaurantTaxId = hostRestaurant?.TaxId,
                RestaurantIikoUid = hostRestaurant?.IikoUid,
                RestaurantDepartmentCode = hostRestaurant?.DepartmentCode,
                RestaurantDepartmentId = hostRestaurant?.DepartmentId,
                RestaurantLegalAddress = hostRestaurant?.LegalAddress,
                RestaurantLegalName = hostRestaurant?.LegalName,
                RestaurantRegistrationNumber = hostRestaurant?.RegistrationNumber,
                FrontVersion = PluginContext.Integration.GetApplicationVersion(),
                ConfigsDirectoryPath = PluginContext.Integration.GetConfigsDirectoryPath(),
            };
        }

        public void Dispose()
        {
            _subscription.Dispose();
        }
    }
}
