/*
 * Keeps the LANRAVEL pre-authorization stored on an order in step with what happens to the order
 * on the front. Three front events are subscribed in the constructor. Opening an order edit screen
 * clears the stored pre-authorization of orders that have a LANRAVEL client. Storning marks some
 * orders for refund confirmation. Cheque printing logs when bonuses recorded in the
 * pre-authorization are gone. All of this state lives in the order's external data, read and
 * written through the external data service.
 */
using System;
using System.Reactive.Disposables;
using Lanravel.Core.Extensions;
using Lanravel.Core.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Serilog;

namespace Lanravel.Core.Handlers
{
    /// <summary>
    /// Обработчик навигации по экранам 
    /// </summary>
    [Precreation]
    public sealed class NavigatingHandler : IEventsHandler, IDisposable
    {
        private readonly INotificationService _notificationService;
        private readonly IExternalDataService _externalDataService;
        private readonly IPaymentService _paymentService;
        private readonly ILogger _logger;

        private readonly CompositeDisposable _subscription;

        /// <summary>
        /// Конструктор обработчика навигации по экранам
        /// </summary>
        /// <param name="notificationService"></param>
        /// <param name="externalDataService"></param>
        /// <param name="paymentService"></param>
        public NavigatingHandler(INotificationService notificationService, IExternalDataService externalDataService, IPaymentService paymentService, ILogger logger)
        {
            _externalDataService = externalDataService;
            _notificationService = notificationService;
            _paymentService = paymentService;
            _logger = logger;
            _subscription = new CompositeDisposable
            {
                _notificationService
                    .ScreenChanged
                    .Subscribe(OnScreenChanged),
                _notificationService
                    .BeforeDoCheque
                    .Subscribe(OnBeforeDoCheque),
                _notificationService
                    .OrderStorned
                    .Subscribe(OnOrderStorned)
            };
        }

        private void OnOrderStorned((Resto.Front.Api.Data.Orders.IOrder Order, Guid StornWriteoffReason, Resto.Front.Api.Data.Security.IUser Waiter) tuple)
        {
            var preAuth = tuple.Order.GetPreAuthorizationInfo(_externalDataService);

            // A null preAuth makes the comparison null, so orders with no stored pre-authorization
            // are not marked. Only a stored BonusSum of exactly zero marks the order.
            if (preAuth?.BonusSum == 0)
            {
                tuple.Order.MarkAsRefundRequested(_externalDataService);
            }
        }

        private void OnBeforeDoCheque((Resto.Front.Api.Data.Orders.IOrder Order, System.Collections.Generic.IReadOnlyCollection<Resto.Front.Api.Data.Payments.IPaymentItem> PaymentItems, IOperationService OperationService, Resto.Front.Api.UI.IViewManager ViewManager) tuple)
        {
            // A non-default bonus count returns early, so the warning below is only considered
            // when the count is zero.
            if (_paymentService.GetBonusCount(tuple.Order) != default)
                return;

            var preAuth = tuple.Order.GetPreAuthorizationInfo(_externalDataService);
            // With a stored BonusSum of 150 and a bonus count of zero, the warning is logged. A
            // missing pre-authorization compares as null and logs nothing.
            if (preAuth?.BonusSum > decimal.Zero)
                _logger.WithoutSentry().Warning("Из заказа {Id}:{Num} были удалены бонусы LANRAVEL", tuple.Order.Id, tuple.Order.Number);
        }

        private void OnScreenChanged(Resto.Front.Api.Data.Screens.IScreen screen)
        {
            if (screen is Resto.Front.Api.Data.Screens.IOrderEditScreen orderEditScreen && orderEditScreen.Order.GetLanravelClientId(_externalDataService).HasValue)
            {
                // Passing null stores an empty string, which GetPreAuthorizationInfo reads back as
                // null. The earlier pre-authorization is therefore dropped whenever an order with
                // a client id is shown on the edit screen.
                orderEditScreen.Order.SetPreAuthorizationInfo(null, _externalDataService);
            }
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
