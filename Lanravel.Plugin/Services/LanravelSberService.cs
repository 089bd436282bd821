/*
 * Detects Sberbank payments on an order and rewrites the Sberbank front plugin's .NET settings
 * file so that plugin uses LANRAVEL values and the given API key. ConfigurateSber locates the file
 * under the working directory. TryConfigurate then loads it, creates any missing section on the
 * path to the settings group, sets four values through SetOrUpdate, keeps a .bak copy and saves.
 * Each step catches and logs its own exceptions, so configuration problems never escape
 * ConfigurateSber.
 */
using System;
using System.Linq;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Serilog;
using System.IO;
using System.Xml.Linq;
using Lanravel.Core.Interfaces;

namespace Lanravel.Core.Services
{
    /// <summary>
    /// Сервис для работы с плагином Сбербанка
    /// </summary>
    public class LanravelSberService : ILanravelSberService
    {
        private readonly ILogger _logger;

        private const string PluginsFolderName = "Plugins";
        private const string SberPluginFolderName = "Resto.Front.Api.SberbankPlugin";
        private const string ConfigFileName = "Resto.Front.Api.SberbankPlugin.dll.config";

        /// <summary>
        /// These are element names from the root down to the plugin's settings group in the
        /// applicationSettings layout, and TryConfigurate walks them in this order.
        /// </summary>
        private const string ConfigRoot = "configuration";
        private const string ConfigApplicationSettings = "applicationSettings";
        private const string ConfigPluginSettings = "Resto.Front.Api.SberbankPlugin.Properties.Settings";
        private const string BackupExtension = ".bak";
        /// <summary>
        /// These are setting names written into the Sberbank plugin config. TruckHost receives the
        /// LANRAVEL API key, and the other three receive the fixed values below.
        /// </summary>
        private const string ParamTruckServer = "TruckServer";
        private const string ParamDiscount = "Discount";
        private const string ParamTruckHost = "TruckHost";
        private const string ParamTruckVersion = "TruckVersion";

        private const string ValueTruckServer = "https://dev-legacy-processing-api.example/api";
        private const string ValueDiscount = "4";
        private const string ValueTruckVersion = "1329934386";

    /// <summary>
    /// Конструктор сервиса
    /// </summary>
    public LanravelSberService(ILogger logger)
        {
            _logger = logger;
        }

        /// <inheritdoc />
        public bool HasSberPayment(IOrder order)
        {
            var payments = order.Payments;
            if (payments == null)
                return false;
            // This is a case-insensitive substring match on the payment type name. A null payment,
            // type or name gives a null comparison and counts as no match, while a type named
            // "SberPay" matches.
            return payments.Any(x => x?.Type?.Name?.IndexOf("sber", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        /// <inheritdoc />
        public void ConfigurateSber(string apiKey)
        {
            try
            {
                var file = FindFile();
                // FindFile returns null both when the file is absent and when the lookup throws,
                // so either case ends here with a warning.
                if (file == null || !file.Exists)
                {
                    _logger.Warning("Файл конфига Сбербанка не найден");
                    return;
                }
                TryConfigurate(file, apiKey);
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось обновить конфиг Сбербанка: {ErMsg}", e.Message);
            }
        }

        private FileInfo FindFile()
        {
            try
            {
                // The path is joined under Environment.CurrentDirectory, so the result depends on
                // the front process's working directory.
                var fullPath = Path.Combine(Environment.CurrentDirectory, PluginsFolderName, SberPluginFolderName, ConfigFileName);
                _logger.Information("Looking for config file: {FullPath}", fullPath);

                if (File.Exists(fullPath))
                {
                    _logger.Information("Found config file: {FullPath}", fullPath);
                    return new FileInfo(fullPath);
                }

                _logger.WithoutSentry().Warning("Config file not found: {FullPath}", fullPath);
                return null;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Ошибка при поиске файла конфига Сбербанка");
                return null;
            }
        }

        private bool TryConfigurate(FileInfo file, string apiKey)
        {
            try
            {
                var doc = XDocument.Load(file.FullName);

                var root = doc.Element(ConfigRoot);
                // Each missing level is created and attached, so after these three blocks the full
                // path to the settings group exists, even in a document that had none of it.
                if (root == null)
                {
                    root = new XElement(ConfigRoot);
                    doc.Add(root);
                }

                var applicationSettings = root.Element(ConfigApplicationSettings);
                if (applicationSettings == null)
                {
                    applicationSettings = new XElement(ConfigApplicationSettings);
                    root.Add(applicationSettings);
                }

                var pluginSettings = applicationSettings.Element(ConfigPluginSettings);
                if (pluginSettings == null)
                {
                    pluginSettings = new XElement(ConfigPluginSettings);
                    applicationSettings.Add(pluginSettings);
                }

                // Обновляем настройки
                SetOrUpdate(pluginSettings, ParamTruckServer, ValueTruckServer);
                SetOrUpdate(pluginSettings, ParamDiscount, ValueDiscount);
                SetOrUpdate(pluginSettings, ParamTruckHost, apiKey);
                SetOrUpdate(pluginSettings, ParamTruckVersion, ValueTruckVersion);

                // Создаём резервную копию и сохраняем изменения
                var backupPath = file.FullName + BackupExtension;
                // The backup is copied before saving, so the .bak holds the file as it was before
                // this run, and any existing .bak is overwritten.
                File.Copy(file.FullName, backupPath, true);
                doc.Save(file.FullName);

                _logger.Information("Конфиг Сбербанка успешно обновлён: {File}", file.FullName);
                return true;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Ошибка при изменении конфига Сбербанка");
                // False is returned on any error. If the failure happened before Save, the
                // original file is unchanged.
                return false;
            }
        }

        private void SetOrUpdate(XElement parent, string key, string value)
        {
            // Settings are matched on their name attribute. The string cast gives null for a
            // missing attribute, which never equals a key, and only the first match is updated.
            var element = parent.Elements("setting")
                .FirstOrDefault(x => (string)x.Attribute("name") == key);

            if (element == null)
            {
                // A new setting takes the applicationSettings shape: name and serializeAs=String
                // attributes plus a value child.
                element = new XElement("setting",
                    new XAttribute("name", key),
                    new XAttribute("serializeAs", "String"),
                    new XElement("value", value)
                );
                parent.Add(element);
            }
            else
            {
                var valueElement = element.Element("value");
                if (valueElement == null)
                {
                    valueElement = new XElement("value", value);
                    element.Add(valueElement);
                }
                else
                {
                    valueElement.Value = value;
                }
            }
        }
    }
}
