/*
 * Fills the Ninject kernel with the plugin's services when the module loads. Load first reads the
 * host terminal, terminal group and restaurant from the Resto.Front.Api plugin context and stores
 * them as a fixed GeneralTerminalInfo. It then binds each service interface to its implementation
 * as a singleton; the view service's type comes from the generic argument. Configuration is
 * resolved in a chain: the LanravelConfigurationService singleton is exposed as
 * ConfigurationService<LanravelConfig>, whose Get() supplies LanravelConfig on each request.
 */
using Autofac;
using Ninject;
using Ninject.Modules;
using Ninject.Planning.Bindings.Resolvers;
using Ninject.Syntax;
using Lanravel.Client.Clients;
using Lanravel.Client.Interfaces;
using Lanravel.Client.Models;
using Lanravel.Core.Handlers;
using Lanravel.Core.Interfaces;
using Lanravel.Core.Services;
using Lanravel.Core.Workers;
using Plugin.App.Processors;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using System;

namespace Lanravel.Core.DependencyInjection.Ninject
{
	/// <summary>
	/// Ninject-модуль конфигурации плагина.
	/// </summary>
	public class LanravelNinjectModule<TViewService> : NinjectModule
		where TViewService : class, IViewService
	{
		/// <summary>
		/// Загружает и конфигурирует все необходимые сервисы и зависимости плагина в рамках текущего модуля.
		/// </summary>
		public override void Load()
		{
			// Host data is read at this point, not when a service is first resolved, so the plugin
			// context must already be available when Load runs.
			RegisterGeneralTerminalInfo(Kernel);

			// client 
			Bind<ILanravelClient>()
				.To<LanravelClient>()
				.InSingletonScope();

			// loyalty 
			Bind<ILoyaltyService>()
				.To<LoyaltyService>()
				.InSingletonScope();

			// sber 
			Bind<ILanravelSberService>()
				.To<LanravelSberService>()
				.InSingletonScope();

			// registration 
			Bind<IRegistrationService>()
				.To<RegistrationService>()
				.InSingletonScope();

			// payment
			Bind<IPaymentService>()
				.To<PaymentService>()
				.InSingletonScope();

			// view service 
			Bind<IViewService>()
				.To<TViewService>()
				.InSingletonScope();  

			//worker
			Bind<LanravelConfirmationWorker>()
				.ToSelf()
				.InSingletonScope();

			// handler
			Bind<NavigatingHandler>()
		 .ToSelf()
		 .InSingletonScope();

			// NavigatingHandler is also exposed as IEventsHandler, through a singleton binding of
			// its own.
			Bind<IEventsHandler>()
				.To<NavigatingHandler>()
				.InSingletonScope();

			Bind<LanravelConfigurationService>().ToSelf().InSingletonScope();

			// This resolves through the kernel to the singleton bound just above, so both service
			// types lead to that object.
			Bind<ConfigurationService<LanravelConfig>>()
				.ToMethod(ctx => ctx.Kernel.Get<LanravelConfigurationService>())
				.InSingletonScope();

			// Transient scope means every request for LanravelConfig calls Get() again instead of
			// reusing the first result.
			Bind<LanravelConfig>()
		  .ToMethod(ctx => ctx.Kernel.Get<ConfigurationService<LanravelConfig>>().Get())
		  .InTransientScope();

			// The delegate asks the kernel on each call, so a holder gets the value current at
			// that moment, not at construction.
			Bind<Func<LanravelConfig>>().ToMethod(ctx => () => ctx.Kernel.Get<LanravelConfig>());

			//general context
			Bind<LanravelPaymentProcessor>()
				.ToSelf()
				.InSingletonScope();
		}

		/// <summary>
		/// Takes one snapshot of the host terminal, its group and the restaurant, plus the front
		/// version and configs path.
		/// </summary>
		private static void RegisterGeneralTerminalInfo(IKernel kernel)
		{
			var operationService = Resto.Front.Api.PluginContext.Operations;
			var pluginIntegrationService = Resto.Front.Api.PluginContext.Integration;

			var hostTerminal = operationService.GetHostTerminal();
			var hostTerminalsGroup = operationService.GetHostTerminalsGroup();
			var hostRestaurant = operationService.GetHostRestaurant();


			GeneralTerminalInfo generalCash = new GeneralTerminalInfo()
			{
				TerminalId = hostTerminal.Id,
				TerminalName = hostTerminal?.Name,
				TerminalsGroupId = hostTerminalsGroup.Id,
				TerminalsGroupName = hostTerminalsGroup?.Name,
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
				FrontVersion = pluginIntegrationService.GetApplicationVersion(),
				ConfigsDirectoryPath = pluginIntegrationService.GetConfigsDirectoryPath(),
			};

			// The constant binding hands every consumer this same object, so later host changes
			// are not reflected in it.
			kernel.Bind<GeneralTerminalInfo>().ToConstant(generalCash).InSingletonScope();
		}
	}
}
