/*
 * Shows the plug-in's popups and keyboard prompts in iikoFront under a common title. Each public
 * method builds its dialog as a function of an IViewManager and passes it to Show. Show runs the
 * dialog on the view manager it was given, or else through TryExecuteUiOperation, and hands back
 * the dialog's result. Around the dialogs, the methods format payment sums, check manually typed
 * client codes and present the loaded configuration.
 */
using System;
using System.Globalization;
using System.Linq;
using Lanravel.Client.Models;
using Lanravel.Core.Extensions;
using Lanravel.Core.Interfaces;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Lanravel.Core
{
    /// <summary>
    /// Диалоги плагина, показываемые через IViewManager iikoFront (без него - через TryExecuteUiOperation).
    /// </summary>
    public sealed class ViewService : IViewService
    {
        private const string Title = "Биржа бонусов LANRAVEL";
        /// <summary>
        /// Used both in the prompt text and in the length check of ShowManualCodeInput.
        /// </summary>
        private const int ClientCodeLength = 6;
        private readonly IOperationService _operationService;
        private readonly ConfigurationService<LanravelConfig> _configurationService;

        public ViewService(IOperationService operationService, ConfigurationService<LanravelConfig> configurationService)
        {
            _operationService = operationService;
            _configurationService = configurationService;
        }

        /// <summary>
        /// When no view manager is given, the result is captured through the closure and stays
        /// default(T) (null for a string) unless the callback assigns it.
        /// </summary>
        private T Show<T>(Func<IViewManager, T> dialog, IViewManager vm = null)
        {
            if (vm != null)
                return dialog(vm);
            T result = default;
            _operationService.TryExecuteUiOperation(viewManager => result = dialog(viewManager));
            return result;
        }

        /// <summary>
        /// The popups return true only to fit Func&lt;IViewManager, T&gt;; Show's result is
        /// discarded.
        /// </summary>
        public void ShowCheckInErrorDialog(string errorMessage, IOperationService operationService, IOrder order, IViewManager vm)
            => Show(viewManager => { viewManager.ShowOkPopup(Title, $"Заказ №{order.Number}: {errorMessage}"); return true; }, vm);

        /// <summary>
        /// Has no view manager argument, so it always goes through TryExecuteUiOperation and can
        /// return null.
        /// </summary>
        public string ShowScanWaiting(IOperationService operationService, IOrder order)
            => Show(viewManager => viewManager.ShowKeyboard($"Заказ №{order.Number}: отсканируйте QR-код клиента LANRAVEL"));

        public void ShowPaymentNotification(IOperationService operationService, IOrder order, string paymentName, string paymentSum, IViewManager vm, CultureInfo currencyInfo = null)
        {
            // The parse uses the current culture, and currencyInfo only formats the result; for
            // example, "250" with en-US gives "$250.00". An unparsable sum or a missing culture
            // shows paymentSum as passed.
            var sum = currencyInfo != null && decimal.TryParse(paymentSum, out var value) ? value.ToString("C", currencyInfo) : paymentSum;
            Show(viewManager => { viewManager.ShowOkPopup(Title, $"В заказ №{order.Number} добавлена оплата «{paymentName}» на сумму {sum}"); return true; }, vm);
        }

        /// <summary>
        /// Код клиента из 6 цифр, иначе пустая строка.
        /// </summary>
        public string ShowManualCodeInput()
        {
            var code = Show(viewManager => viewManager.ShowKeyboard($"Введите код клиента LANRAVEL ({ClientCodeLength} цифр)"))?.Trim();
            // " 012345 " gives "012345", while "12345", "12a456" or a null input give an empty
            // string; char.IsDigit also accepts non-Latin Unicode digits.
            return code?.Length == ClientCodeLength && code.All(char.IsDigit) ? code : string.Empty;
        }

        public void ShowConfiguration()
        {
            // The first call may load the file through the cache; the popup shows the
            // ToLogAcceptableConfig form, not the raw config.
            var config = _configurationService.Get().ToLogAcceptableConfig();
            Show(viewManager =>
            {
                viewManager.ShowOkPopup(Title,
                    $"Плагин {(config.PluginEnabled ? "включен" : "выключен")}\nГруппа терминалов: {config.TerminalGroupId}\n" +
                    $"Магазин: {config.StoreId}\nКлюч API: {config.ApiKey}\nРегистрация: {config.RegistrationHost}\nПроцессинг: {config.ProcessingHost}");
                return true;
            });
        }
    }
}
