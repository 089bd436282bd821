/*
 * Keeps the plug-in's settings in an XML file and stores extra key/value data on orders.
 * ConfigurationService reads the file once through the shared IAppCache, keyed by its path. Later
 * Get calls return the cached object until Save writes a new one to disk and replaces the cache
 * entry. ExternalDataService always writes a value to the order through iikoFront. Only with
 * CacheType.Connectors does it also keep a copy in the same cache, and reads try that copy before
 * asking the order.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Plugin.Sdk.Interfaces;
using Plugin.Sdk.Models;
using Plugin.Sdk.Models.CacheOptions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Extensions;

namespace Plugin.Sdk.Services
{
    /// <summary>
    /// Конфигурация плагина: XML-файл ConfigFileName в папке конфигураций iikoFront (или в указанной папке).
    /// </summary>
    public abstract class ConfigurationService<T> where T : class
    {
        private readonly IAppCache _appCache;
        private readonly string _path;

        protected ConfigurationService(GeneralTerminalInfo generalTerminalInfo, IAppCache appCache, string configsDirectoryPath)
        {
            _appCache = appCache;
            // A non-null configsDirectoryPath argument takes precedence, and the terminal's
            // configuration folder is read only when it is null.
            _path = Path.Combine(configsDirectoryPath ?? generalTerminalInfo.ConfigsDirectoryPath, ConfigFileName);
        }

        protected abstract string ConfigFileName { get; }

        protected abstract T GetDefaultConfig();

        /// <summary>
        /// The full file path serves as the cache key, so services that point at the same file
        /// share one cached config.
        /// </summary>
        private string CacheKey => _path;

        /// <summary>
        /// Загруженная конфигурация (загружается при первом обращении).
        /// </summary>
        public T Get() => _appCache.GetOrAdd(CacheKey, Load);

        /// <summary>
        /// A missing file yields GetDefaultConfig() without writing it to disk, and through Get
        /// that default stays cached until Save. A direct call skips the cache and rereads the file
        /// each time.
        /// </summary>
        public virtual T Load()
        {
            if (!File.Exists(_path))
                return GetDefaultConfig();
            using var stream = File.OpenRead(_path);
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        public virtual void Save(T config)
        {
            // Creates the folder so that the first Save works where the configuration folder does
            // not exist yet.
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            using (var stream = File.Create(_path))
                new XmlSerializer(typeof(T)).Serialize(stream, config);
            // The cache is updated only after serialization succeeds, so a failed write leaves Get
            // returning the previous config.
            _appCache.Add(CacheKey, config);
        }
    }

    /// <summary>
    /// Дополнительные данные заказа, записанные в заказ через iikoFront; с CacheType.Connectors ещё и в кэш плагина.
    /// </summary>
    public class ExternalDataService : IExternalDataService
    {
        private readonly IOperationService _operationService;
        private readonly ICredentials _credentials;
        private readonly IAppCache _appCache;

        public ExternalDataService(IOperationService operationService, ICredentials credentials, IAppCache appCache)
        {
            _operationService = operationService;
            _credentials = credentials;
            _appCache = appCache;
        }

        /// <summary>
        /// Used when a caller passes no options; if this is null too, a fresh
        /// ExternalDataCacheOptions means CacheType.None and IsPublic false.
        /// </summary>
        public ExternalDataCacheOptions DefaultExternalDataCacheOptions { get; set; }

        /// <summary>
        /// Gives keys such as "&lt;order id&gt;:discount", so the same key on two orders is cached
        /// separately.
        /// </summary>
        private static string CacheKey(string key, IOrder order) => $"{order.Id}:{key}";

        public void SetOrderExternalData(string key, string value, IOrder order, ExternalDataCacheOptions options = null)
        {
            options ??= DefaultExternalDataCacheOptions ?? new ExternalDataCacheOptions();
            _operationService.AddOrderExternalData(key, value, options.IsPublic, order, _credentials);
            if (options.CacheType != CacheType.Connectors)
            {
                // Without this removal, TryGetOrderExternalData would keep returning an older
                // cached value instead of the new one written to the order.
                _appCache.Remove(CacheKey(key, order));
                return;
            }
            var expiration = options.ExpirationOptions;
            var entry = new MemoryCacheEntryOptions();
            // With ExpirationOptions set to 10.Minutes() and sliding on, the entry lives while
            // read at least every ten minutes; with sliding off it expires ten minutes after this
            // write; without ExpirationOptions no expiration is set here.
            if (expiration?.UseSlidingExpiration == true)
                entry.SlidingExpiration = expiration.CacheExpiration;
            else if (expiration != null)
                entry.AbsoluteExpirationRelativeToNow = expiration.CacheExpiration;
            _appCache.Add(CacheKey(key, order), value, entry);
        }

        /// <summary>
        /// A cache miss, including an expired entry, falls back to reading the key from the order
        /// itself.
        /// </summary>
        public string TryGetOrderExternalData(string key, IOrder order)
            => _appCache.Get<string>(CacheKey(key, order)) ?? _operationService.TryGetOrderExternalDataByKey(order, key);
    }
}
