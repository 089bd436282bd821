/*
 * Forwards barcode scans made on the order edit screen to the loyalty service. The subscription is
 * made in the constructor, the loyalty service's boolean result is handed back to the notification
 * stream unchanged, and Dispose ends the subscription.
 */
using Lanravel.Core.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using System;
using System.Reactive.Disposables;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.UI;

namespace Lanravel.Core.Handlers
{
    /// <summary>
    /// Методы обработки события сканирования бонусной карты
    /// </summary>
    [Precreation]
    public sealed class BarcodeScanLanravelHandler : IEventsHandler, IDisposable
    {
        private readonly CompositeDisposable _subscription;

        private readonly INotificationService _notificationService;
        private readonly ILoyaltyService _loyaltyService;

        /// <summary>
        /// Обработчик событий сканирования бонусной карты LANRAVEL
        /// </summary>
        public BarcodeScanLanravelHandler(INotificationService notificationService, ILoyaltyService loyaltyService)
        {
            _notificationService = notificationService;
            _loyaltyService = loyaltyService;
            // Subscribing in the constructor means the handler listens from the moment the
            // container builds it.
            _subscription = new CompositeDisposable
            {
                _notificationService.OrderEditBarcodeScanned.Subscribe(OnBarcodeScanned)
            };
        }

        /// <summary>
        /// The tuple carries the scanned string, the order, the operation service and the view
        /// manager, and is passed on unchanged.
        /// </summary>
        private bool OnBarcodeScanned((string, IOrder, IOperationService, IViewManager) tuple) => _loyaltyService.OnIikoBarcodeScanned(tuple);

        /// <inheritdoc />
        public void Dispose()
        {
            _subscription?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
