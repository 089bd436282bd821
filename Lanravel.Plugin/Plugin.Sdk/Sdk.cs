using System;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.Sdk.Attributes
{
    /// <summary>
    /// Тип создаётся сразу при запуске плагина, а не при первом обращении.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrecreationAttribute : Attribute
    {
    }
}

namespace Plugin.Sdk.Interfaces
{
    /// <summary>
    /// Обработчик событий iikoFront: подписывается в конструкторе, отписывается в Dispose.
    /// </summary>
    public interface IEventsHandler
    {
    }

    /// <summary>
    /// Фоновая задача плагина.
    /// </summary>
    public interface IWorker : IDisposable
    {
    }

    /// <summary>
    /// Дополнительные данные заказа.
    /// </summary>
    public interface IExternalDataService
    {
        /// <summary>
        /// Writes value into the order under key; options decide whether it is also cached, and a
        /// null options argument falls back to the implementation's defaults.
        /// </summary>
        void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null);

        /// <summary>
        /// Returns the cached value when one is present, otherwise the value the order holds for
        /// key.
        /// </summary>
        string TryGetOrderExternalData(string key, IOrder order);
    }
}

namespace Plugin.Sdk.Models
{
    /// <summary>
    /// Сведения о терминале, группе терминалов и ресторане, на которых запущен плагин.
    /// </summary>
    public class GeneralTerminalInfo
    {
        public Guid TerminalId { get; set; }
        public string TerminalName { get; set; }
        public Guid TerminalsGroupId { get; set; }
        public string TerminalsGroupName { get; set; }
        public string RestaurantName { get; set; }
        public string CompanyName { get; set; }
        public string RestaurantAddress { get; set; }
        public int? RestaurantCrmId { get; set; }
        public string RestaurantTaxId { get; set; }
        public string RestaurantIikoUid { get; set; }
        public string RestaurantDepartmentCode { get; set; }
        public Guid? RestaurantDepartmentId { get; set; }
        public string RestaurantLegalAddress { get; set; }
        public string RestaurantLegalName { get; set; }
        public string RestaurantRegistrationNumber { get; set; }
        public string FrontVersion { get; set; }
        /// <summary>
        /// ConfigurationService uses this as the config folder when no explicit folder is passed.
        /// </summary>
        public string ConfigsDirectoryPath { get; set; }
    }
}

namespace Plugin.Sdk.Models.CacheOptions
{
    /// <summary>
    /// Where order external data are kept besides the order: None, only in the order; Connectors, also in the
    /// plug-in's cache shared by its handlers and workers.
    /// </summary>
    public enum CacheType
    {
        None,
        Connectors,
    }

    /// <summary>
    /// CacheExpiration is the entry lifetime. With UseSlidingExpiration it restarts on each read;
    /// otherwise it counts from the write.
    /// </summary>
    public class CacheExpirationOptions
    {
        public TimeSpan CacheExpiration { get; set; }
        public bool UseSlidingExpiration { get; set; }
    }

    public class ExternalDataCacheOptions
    {
        /// <summary>
        /// Defaults to None, the first enum member, so options created without setting it do not
        /// cache.
        /// </summary>
        public CacheType CacheType { get; set; }
        public bool IsPublic { get; set; }
        public CacheExpirationOptions ExpirationOptions { get; set; }
    }
}

namespace Plugin.Sdk.Extensions
{
    public static class TimeExtensions
    {
        /// <summary>
        /// Example: 2.Days() gives 2.00:00:00 and 90.Seconds() gives 00:01:30.
        /// </summary>
        public static TimeSpan Days(this int value) => TimeSpan.FromDays(value);

        public static TimeSpan Minutes(this int value) => TimeSpan.FromMinutes(value);

        public static TimeSpan Seconds(this int value) => TimeSpan.FromSeconds(value);
    }

    public static class LoggerExtensions
    {
        /// <summary>
        /// Событие пишется в журнал, но не отправляется в Sentry.
        /// </summary>
        public static ILogger WithoutSentry(this ILogger logger) => logger.ForContext("WithoutSentry", true);
    }

    public static class OperationServiceExtensions
    {
        /// <summary>
        /// Every message added through these helpers shows this same sender.
        /// </summary>
        private const string Sender = "LANRAVEL";

        public static void AddWarningMessage(this IOperationService operationService, string message)
            => operationService.AddWarningMessage(message, Sender);

        public static void AddNotificationMessage(this IOperationService operationService, string message)
            => operationService.AddNotificationMessage(message, Sender);
    }
}
