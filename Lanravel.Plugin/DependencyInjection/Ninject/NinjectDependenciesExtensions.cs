/*
 * Loads the LANRAVEL Ninject module, built for the given view service type, into an existing
 * kernel. It reports the outcome through an ILog taken from that same kernel, and skips logging
 * when no ILog is bound, because TryGet then yields null.
 */
using Ninject;
using Ninject.Modules;
using Lanravel.Core.Interfaces;
using Resto.Front.Api;
using Serilog;
using System;

namespace Lanravel.Core.DependencyInjection.Ninject
{
    /// <summary>
    /// Неймспейс и класс методов расширения для Ninject
    /// </summary>
    public static class NinjectDependenciesExtensions
    {
        /// <summary>
        /// Метод расширения 
        /// </summary>
        public static void InitializeLanravelDependencies<TViewService>(this IKernel kernel)
            where TViewService : class, IViewService
        {
            try
            {
                kernel.Load(new INinjectModule[]{new LanravelNinjectModule<TViewService>()});

                kernel.TryGet<ILog>()?.Info("LANRAVEL dependencies successfully loaded: LanravelNinjectModule");
            }
            catch (Exception ex)
            {
                kernel.TryGet<ILog>()?.Error($"Failed to load LANRAVEL dependencies: {ex}");

                // The exception is rethrown after logging, so the caller still sees the load
                // failure.
                throw;
            }
        }
    }
}
