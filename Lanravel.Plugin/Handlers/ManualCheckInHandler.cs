/*
 * Adds a button captioned "Биржа Бонусов" to the order edit screen. On click it asks the cashier
 * for a client code and tries to authorize that client on the open order through the loyalty
 * service. A failed authorization shows an error dialog with the service's message. Any exception
 * raised during the click is logged rather than passed back to the front, and disposing the
 * handler disposes the button registration.
 */
using Lanravel.Core.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;
using Serilog;
using System;
using System.Reactive.Disposables;

namespace Lanravel.Core.Handlers
{
    /// <summary>
    /// Обработчика события клика по кнопке чек-ина вручную 
    /// </summary>
    [Precreation]
    public sealed class ManualCheckInHandler : IEventsHandler, IDisposable
    {
        private readonly CompositeDisposable _subscription;
        private readonly IOperationService _operationService;
        private readonly ILoyaltyService _loyaltyService;
        private readonly IViewService _viewService;
        private readonly ILogger _logger;
        

        /// <summary>
        /// Конструктор обработчика события клика по кнопке чек-ина вручную 
        /// </summary>
        public ManualCheckInHandler(IOperationService operationService, ILoyaltyService loyaltyService, IViewService viewService, ILogger logger)
        {
            _operationService = operationService;
            _loyaltyService = loyaltyService;
            _viewService = viewService;
            _logger = logger;
            _subscription = new CompositeDisposable
            {
                _operationService.AddButtonToOrderEditScreen(
                    "Биржа Бонусов",
                    OpenLoyaltyCheckIn,
                    null
                )
            };
        }

        private void OpenLoyaltyCheckIn((IOrder, IOperationService, IViewManager) tuple)
        {
            try
            {
                var manualCode = _viewService.ShowManualCodeInput();

                // Null or empty input stops here with a warning, and nothing is sent to the
                // loyalty service.
                if (string.IsNullOrEmpty(manualCode))
                {
                    _operationService.AddWarningMessage("Код клиента должен содержать 6 цифр");
                    return;
                }

                // int.Parse throws on non-numeric input, and that exception reaches the catch
                // below, where it is only logged. Item1 is the order and Item2 the operation
                // service, and the dialog also receives the view manager as Item3.
                if (!_loyaltyService.TryAuthorizate(int.Parse(manualCode), tuple.Item1, tuple.Item2, out var errorMessage))
                    _viewService.ShowCheckInErrorDialog(errorMessage, tuple.Item2, tuple.Item1, tuple.Item3);
            }
            catch (Exception e)
            {
                _logger.Error(e, e.Message);
            }
        }

        /// <inheritdoc />
        public void Dispose()
        {
            _subscription?.Dispose();
            GC.SuppressFinalize(this);
        }

        
    }
}
