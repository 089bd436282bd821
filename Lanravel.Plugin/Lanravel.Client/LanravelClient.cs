/*
 * Wraps the bonus exchange's REST API with RestSharp. The interface lists the calls, the client
 * turns each call into a request built by Execute, an extension method flags responses that never
 * got an HTTP status, and an exception type carries error messages. Configuration is fetched
 * through the delegate on every call rather than captured once. Responses are returned as
 * received, so callers must inspect status and data themselves.
 */
using System;
using Lanravel.Client.Interfaces;
using Lanravel.Client.Models;
using RestSharp;

namespace Lanravel.Client.Interfaces
{
    /// <summary>
    /// Клиент биржи бонусов LANRAVEL
    /// </summary>
    public interface ILanravelClient
    {
        RestResponse<RegisterResponse> Register(string terminalGroupId);
        RestResponse<RegisterResponse> Register(string terminalGroupId, LanravelConfig config);
        RestResponse<IsClientResponse> IsClient(int lanravelClientId);
        RestResponse<PreAuthorizationResponse> Calculation(PreAuthorizationBody body);
        RestResponse<PreAuthorizationResponse> PreAuthorization(PreAuthorizationBody body);
        RestResponse<ConfirmationResponse> Confirmation(ConfirmationBody body);
        RestResponse<PreAuthorizationResponse> Refund(PreAuthorizationBody body);
    }
}

namespace Lanravel.Client.Clients
{
    /// <summary>
    /// REST-клиент биржи бонусов: регистрация на RegistrationHost, остальное на ProcessingHost с ключом X-Api-Key.
    /// </summary>
    public sealed class LanravelClient : ILanravelClient
    {
        /// <summary>
        /// Set as the timeout option of every client Execute creates, so it applies to each call
        /// separately.
        /// </summary>
        private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(10);
        private readonly Func<LanravelConfig> _config;

        public LanravelClient(Func<LanravelConfig> config)
        {
            _config = config;
        }

        /// <summary>
        /// Registers with the configuration the delegate currently returns. The other overload
        /// accepts any config object, whose hosts and keys are then used instead.
        /// </summary>
        public RestResponse<RegisterResponse> Register(string terminalGroupId) => Register(terminalGroupId, _config());

        public RestResponse<RegisterResponse> Register(string terminalGroupId, LanravelConfig config)
            => Execute<RegisterResponse>(config.RegistrationHost, "register", new RegisterRequest
            {
                TerminalGroupId = terminalGroupId,
                KeyId = config.KeyId,
                SecretKey = config.SecretKey,
            });

        /// <summary>
        /// Sent as a GET, because the body is null. The id goes straight into the path, so 42 gives
        /// clients/42.
        /// </summary>
        public RestResponse<IsClientResponse> IsClient(int lanravelClientId)
            => Execute<IsClientResponse>(_config().ProcessingHost, $"clients/{lanravelClientId}", null);

        public RestResponse<PreAuthorizationResponse> Calculation(PreAuthorizationBody body)
            => Execute<PreAuthorizationResponse>(_config().ProcessingHost, "calculation", body);

        public RestResponse<PreAuthorizationResponse> PreAuthorization(PreAuthorizationBody body)
            => Execute<PreAuthorizationResponse>(_config().ProcessingHost, "preauthorization", body);

        public RestResponse<ConfirmationResponse> Confirmation(ConfirmationBody body)
            => Execute<ConfirmationResponse>(_config().ProcessingHost, "confirmation", body);

        public RestResponse<PreAuthorizationResponse> Refund(PreAuthorizationBody body)
            => Execute<PreAuthorizationResponse>(_config().ProcessingHost, "refund", body);

        // GET without a body, POST of the body as JSON otherwise.
        private RestResponse<T> Execute<T>(string host, string resource, object body)
        {
            // A new client is created per call and disposed when Execute returns.
            using var client = new RestClient(new RestClientOptions(host ?? string.Empty) { Timeout = Timeout });
            var request = new RestRequest(resource, body == null ? Method.Get : Method.Post);
            // The API key is read from the delegate even for Register, whose host comes from the
            // passed config, so registration also sends X-Api-Key when a key is already stored. An
            // empty or null key sends no header.
            var apiKey = _config().ApiKey;
            if (!string.IsNullOrEmpty(apiKey))
                request.AddHeader("X-Api-Key", apiKey);
            if (body != null)
                request.AddJsonBody(body);
            // By default RestSharp records transport failures in ResponseStatus and ErrorException
            // instead of throwing; IsTimeout depends on that.
            return client.Execute<T>(request);
        }
    }
}

namespace Lanravel.Client.Extensions
{
    public static class RestResponseExtensions
    {
        /// <summary>
        /// Биржа не ответила: истекло время ожидания или нет соединения.
        /// </summary>
        public static bool IsTimeout(this RestResponse response)
            => response?.ResponseStatus is ResponseStatus.TimedOut or ResponseStatus.Error && response.StatusCode == 0;
    }
}

namespace Lanravel.Client.Exceptions
{
    /// <summary>
    /// Ошибка обращения к бирже бонусов LANRAVEL
    /// </summary>
    public class LanravelClientException : Exception
    {
        public LanravelClientException(string message) : base(message) { }
    }
}
