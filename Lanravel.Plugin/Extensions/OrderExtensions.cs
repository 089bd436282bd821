using Lanravel.Client.Models;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Extensions;
using Newtonsoft.Json;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api.Data.Security;

namespace Lanravel.Core.Extensions
{
    /// <summary>
    /// Методы расширения для <see cref="IOrder"/>
    /// </summary>
    public static class OrderExtensions
    {
        private const string LanravelRefundRequestedKey = "Lanravel Refund Requested";
        private const string LanravelClientIdKey = "Lanravel Client Id";
        private const string LanravelAuthResponseKey = "Lanravel PreAuth Response";
        private const string LanravelOlapMarker = "lanravel included";

        /// <summary>
        /// Задает информацию авторизации в LANRAVEL для заказа
        /// </summary>
        public static void SetPreAuthorizationInfo(
            this IOrder order,
            PreAuthorizationResponse resp,
            IExternalDataService externalDataService)
        {
            // A null response is stored as an empty string, which GetPreAuthorizationInfo reads
            // back as null.
            externalDataService.SetOrderExternalData(
                LanravelAuthResponseKey,
                resp != null ? JsonConvert.SerializeObject(resp) : string.Empty,
                order);
        }

        /// <summary>
        /// Возвращает информацию авторизации в LANRAVEL по заказу
        /// </summary>
        public static PreAuthorizationResponse GetPreAuthorizationInfo(
            this IOrder order,
            IExternalDataService externalDataService)
        {
            var data = externalDataService.TryGetOrderExternalData(LanravelAuthResponseKey, order);
            // A missing or cleared entry means no pre-authorization, so null is returned instead
            // of deserializing.
            if (string.IsNullOrEmpty(data))
                return null;

            return JsonConvert.DeserializeObject<PreAuthorizationResponse>(data);
        }


        /// <summary>
        /// Задает идентификатор клиента LANRAVEL у заказа
        /// </summary>
        public static void SetLanravelClientId(
            this IOrder order,
            int lanravelClientId,
            IExternalDataService externalDataService)
        {
            externalDataService.SetOrderExternalData(
                LanravelClientIdKey,
                lanravelClientId.ToString(),
                order);
        }

        /// <summary>
        /// Помечает заказ маркером LANRAVEL для передачи данных в OLAP
        /// </summary>
        public static void SetLanravelOlapMarker(
            this IOrder order,
            IOperationService operationService,
            ICredentials credentials)
        {
            // This marker goes through the operation service with credentials, not through the
            // external data service used by the other keys.
            operationService.AddOrderExternalData(LanravelOlapMarker, true.ToString(), true, order, credentials);
        }

        /// <summary>
        /// Получает идентификатор клиента LANRAVEL у заказа
        /// </summary>
        public static int? GetLanravelClientId(
            this IOrder order,
            IExternalDataService externalDataService)
        {
            // A missing or non-numeric stored value gives null, not zero.
            if (int.TryParse(externalDataService.TryGetOrderExternalData(LanravelClientIdKey, order), out var id))
                return id;
            return null;
        }

        /// <summary>
        /// Пометить заказ, как имеющий запрос на подтверждение возврата в LANRAVEL (при удалении заказа)
        /// </summary>
        public static void MarkAsRefundRequested(this IOrder order, IExternalDataService externalDataService)
        {
            // Only the requested flag gets the cache options, which expire after 7 days and are
            // not extended on access.
            externalDataService.SetOrderExternalData(LanravelRefundRequestedKey, true.ToString(), order, CacheOptions);
        }

        /// <summary>
        /// Пометить заказ, как имеющий прошедший возврат (что запрос на подтверждение возврата отработан)
        /// </summary>
        public static void MarkAsRefunded(this IOrder order, IExternalDataService externalDataService)
        {
            // This writes "False" without the cache options, so IsRefundRequested returns false
            // from now on.
            externalDataService.SetOrderExternalData(LanravelRefundRequestedKey, false.ToString(), order);
        }

        /// <summary>
        /// Проверяет, имеет ли заказ запрос на подтверждение возврата в LANRAVEL (при удалении заказа)
        /// </summary>
        public static bool IsRefundRequested(this IOrder order, IExternalDataService externalDataService)
        {
            // bool.ToString writes "True" or "False", and TryParse reads them back. A missing or
            // unparseable entry counts as not requested.
            if (bool.TryParse(externalDataService.TryGetOrderExternalData(LanravelRefundRequestedKey, order), out var result))
                return result;
            return default;
        }

        /// <summary>
        /// Static fields are initialized before any method of the class runs, so
        /// MarkAsRefundRequested never sees this as null even though it is declared below.
        /// </summary>
        private static readonly ExternalDataCacheOptions CacheOptions = new ExternalDataCacheOptions
        {
            CacheType = CacheType.Connectors,
            IsPublic = false,
            ExpirationOptions = new CacheExpirationOptions
            {
                CacheExpiration = 7.Days(),
                UseSlidingExpiration = false
            }
        };
    }
}
