/*
 * Passes the front's navigating-to-payment-screen notifications straight to the loyalty service's
 * NavigatingOnPaymentScreenAction, adding no logic of its own. The subscription starts when the
 * container constructs the handler and ends on Dispose.
 */
using System;
using System.Reactive.Disposables;
using Lanravel.Core.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;

namespace Lanravel.Core.Handlers
{
    /// <summary>
    /// Обработчик перехода на экран оплаты
    /// </summary>
    [Precreation]
    public sealed class PaymentScreenNavigationHandler : IEventsHandler, IDisposable
    {
        private readonly INotificationService _notificationService;
        private readonly ILoyaltyService _loyaltyService;

        private readonly CompositeDisposable _subscription;

        /// <summary>
        /// Конструктор обработчика перехода на
        /// экран оплаты.
        /// </summary>
        public PaymentScreenNavigationHandler(INotificationService notificationService, ILoyaltyService loyaltyService)
        {
            _notificationService = notificationService;
            _loyaltyService = loyaltyService;
            _subscription = new CompositeDisposable
            {
                _notificationService
                    .NavigatingToPaymentScreen
                    .Subscribe(_loyaltyService.NavigatingOnPaymentScreenAction)
            };
        }

        /// <inheritdoc/>
        public void Dispose()
        {
            // Ending the subscription stops payment-screen navigation from reaching the loyalty
            // service.
            _subscription.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
