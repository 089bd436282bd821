/*
 * Builds a copy of the LANRAVEL configuration that is fit for logs. The API key, key id and secret
 * key are masked, while the enabled flag, store, terminal group and both hosts are copied as they
 * are. A null config yields null.
 */
using Lanravel.Client.Models;

namespace Lanravel.Core.Extensions
{
    /// <summary>
    /// Методы расширения для конфига LANRAVEL
    /// </summary>
    public static class LanravelConfigLoggingExtensions
    {
        /// <summary>
        /// Метод создает копию конфигурации в которой удалены все чувствительные данные.
        /// </summary>
        public static LanravelConfig ToLogAcceptableConfig(this LanravelConfig config)
        {
            if (config == null)
                return null;

            var copyConfig = new LanravelConfig
            {
                PluginEnabled = config.PluginEnabled,
                ApiKey = Mask(config.ApiKey),
                StoreId = config.StoreId,
                TerminalGroupId = config.TerminalGroupId,
                ProcessingHost = config.ProcessingHost,
                RegistrationHost = config.RegistrationHost,
                KeyId = Mask(config.KeyId),
                SecretKey = Mask(config.SecretKey),
            };

            return copyConfig;
        }

        private static string Mask(string value)
        {
            if (string.IsNullOrEmpty(value))
                return value;

            // Keeps the first four characters and appends an ellipsis, so "abcdefgh" becomes
            // "abcd...". Strings of four characters or fewer come back unchanged.
            if (value.Length > 4)
                return value.Substring(0, 4) + "...";

            return value;
        }
    }

}
