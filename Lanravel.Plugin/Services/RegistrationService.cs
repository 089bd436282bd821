/*
 * Ensures the LANRAVEL configuration is registered for the terminal group this front belongs to.
 * CheckRegistration compares the stored group with the host's. On a mismatch it saves a disabled,
 * cleared configuration and retries registration until it succeeds or another path saves a
 * matching group. It then stores the returned API key and store, and passes the key to the
 * Sberbank service. TryRegister makes one attempt with a supplied configuration and saves nothing.
 */
using System;
using System.Threading;
using Lanravel.Client.Extensions;
using Lanravel.Client.Interfaces;
using Lanravel.Client.Models;
using Lanravel.Core.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using RestSharp;
using Serilog;

namespace Lanravel.Core.Services
{
    /// <inheritdoc/>
    public sealed class RegistrationService : IRegistrationService
    {
        private readonly IOperationService _operationService;
        private readonly ILanravelClient _lanravelClient;
        private readonly ILanravelSberService _sberService;
        private readonly ILogger _logger;
        private readonly ConfigurationService<LanravelConfig> _configurationService;
        private readonly TimeSpan _registrationInterval;

        /// <summary>
        /// Служба регистрации.
        /// </summary>
        public RegistrationService(IOperationService operationService, ILanravelClient lanravelClient, ILanravelSberService sberService, ILogger logger, ConfigurationService<LanravelConfig> configurationService)
        {
            _operationService = operationService;
            _lanravelClient = lanravelClient;
            _sberService = sberService;
            _logger = logger;
            _configurationService = configurationService;
            // This is the default pause between failed attempts, and a timeout shortens it to one
            // minute.
            _registrationInterval = 5.Minutes();
        }

        /// <inheritdoc/>
        public void CheckRegistration()
        {
            var terminalGroupId = _operationService.GetHostTerminalsGroup().Id;
            var config = _configurationService.Get();
            if (config.TerminalGroupId != terminalGroupId)
            {
                _logger.Information("TerminalGroupId изменился, будет произведена перерегистрация");
                // Resetting TerminalGroupId to Guid.Empty and saving means the loop's check below
                // only succeeds once something else saves the host's group. The plugin meanwhile
                // stays disabled.
                config.PluginEnabled = false;
                config.TerminalGroupId = Guid.Empty;
                config.StoreId = null;
                config.ApiKey = null;
                _configurationService.Save(config);

                RestResponse<RegisterResponse> result;
                // Thread.Sleep blocks the calling thread, and with no attempt limit the loop ends
                // only on success or when another path completes registration.
                while (true)
                {
                    var latestConfig = _configurationService.Get();
                    if (latestConfig.TerminalGroupId == terminalGroupId)
                    {
                        _logger.Information("Регистрация выполнена другим путем");
                        return;
                    }

                    result = _lanravelClient.Register(terminalGroupId.ToString());
                    TimeSpan? waitTime = null;
                    // A timed-out attempt waits 1 minute before retrying, while any other failure
                    // waits the 5-minute interval.
                    if (result.IsTimeout())
                        waitTime = 1.Minutes();
                    if (result?.Data != null && result.IsSuccessStatusCode)
                    {
                        _logger.Information("Регистрация прошла успешно");
                        break;
                    }

                    _logger.WithoutSentry().Warning("Регистрация не удалась: {ErMsg}.", result?.Content?.Trim() ?? result?.ErrorMessage);
                    Thread.Sleep(waitTime ?? _registrationInterval);
                }

                // The loop only breaks on a successful response with data, so result.Data is set
                // here.
                config.TerminalGroupId = terminalGroupId;
                config.ApiKey = result.Data.ApiKey;
                config.StoreId = result.Data.StoreId;
                config.PluginEnabled = true;
                _configurationService.Save(config);

                _sberService.ConfigurateSber(config.ApiKey);
            }
        }

        /// <summary>
        /// Пытается выполнить регистрацию
        /// </summary>
        /// <param name="config">Новая конфигурация</param>
        /// <param name="terminalGroupId">Идентификатор группы терминалов</param>
        /// <returns>Результат регистрации</returns>
        public (string ApiKey, string StoreId) TryRegister(LanravelConfig config, Guid terminalGroupId)
        {
            // This uses the overload that also sends the supplied config. Unlike
            // CheckRegistration, it does not retry, save the result or configure Sberbank.
            var result = _lanravelClient.Register(terminalGroupId.ToString(), config);
            if (result?.Data != null && result.IsSuccessStatusCode)
            {
                _logger.Information("Регистрация прошла успешно");
                return (result.Data.ApiKey, result.Data.StoreId);
            }

            // A pair of nulls signals failure, whatever the cause.
            return (null, null);
        }
    }
}
