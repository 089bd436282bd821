/*
 * Starts the plugin from an already loaded kernel. It resolves the confirmation worker, the
 * handlers and the payment processor's registration, and pushes each onto the caller's stack so
 * they can be disposed later. Once these are pushed, it checks the registration.
 */
using Ninject;
using Lanravel.Core.Handlers;
using Lanravel.Core.Interfaces;
using Lanravel.Core.Workers;
using Plugin.Sdk.Interfaces;
using Serilog;
using System;
using System.Collections.Generic;
using Plugin.App.Processors;

namespace Lanravel.Core.DependencyInjection.Ninject
{
	public static class LanravelRunner
	{
		public static void Run(Stack<IDisposable> subscriptions, IKernel kernel)
		{
			Log.Information("Starting LANRAVEL initialization...");
			subscriptions.Push(kernel.Get<LanravelConfirmationWorker>());
			subscriptions.Push(kernel.Get<NavigatingHandler>());
			subscriptions.Push(kernel.Get<BarcodeScanLanravelHandler>());
			// This pushes the IDisposable returned by Register, not the processor itself.
			subscriptions.Push(kernel.Get<LanravelPaymentProcessor>().Register());


			// If this throws, the entries already pushed stay on the stack and the completion
			// message is not logged.
			kernel.Get<IRegistrationService>().CheckRegistration();
			Log.Information("LANRAVEL initialization completed successfully.");
		}
	}
}
