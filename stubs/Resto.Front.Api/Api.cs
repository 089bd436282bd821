// Stand-in for the iikoFront plug-in API (Resto.Front.Api, V8 shapes): the root namespace, the services a plug-in
// reaches through PluginContext, and the payment processor contract. A host sets PluginContext before it creates
// the plug-in; the host stand-in (stubs/IikoFrontHost) does.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace Resto.Front.Api
{
    /// <summary>What a plug-in's entry class implements; the host creates it with its parameterless constructor.</summary>
    public interface IFrontPlugin : IDisposable
    {
    }

    public static class PluginContext
    {
        public static IOperationService Operations { get; set; }
        public static INotificationService Notifications { get; set; }
        public static IPluginIntegrationService Integration { get; set; }
    }

    public interface IPluginIntegrationService
    {
        string GetApplicationVersion();
        string GetConfigsDirectoryPath();
    }

    public interface INotification<out T>
    {
        IDisposable Subscribe(Action<T> handler);
    }

    public interface INotification<out T, in TResult>
    {
        IDisposable Subscribe(Func<T, TResult> handler);
    }

    public interface INotificationService
    {
        INotification<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> OrderEditBarcodeScanned { get; }
        INotification<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen { get; }
        INotification<(IOrder order, IReadOnlyCollection<IPaymentItem> paymentItems, IOperationService os, IViewManager vm)> BeforeDoCheque { get; }
        INotification<(IOrder order, Guid newOrderId, IUser user)> OrderStorned { get; }
        IObservable<IScreen> ScreenChanged { get; }
    }

    public interface IOperationService
    {
        IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentReturnWithoutOrder = false);
        ICredentials GetDefaultCredentials();
        ITerminal GetHostTerminal();
        ITerminalsGroup GetHostTerminalsGroup();
        IRestaurant GetHostRestaurant();
        IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback, string iconGeometry = null);
        IReadOnlyList<IPaymentType> GetPaymentTypes();
        string GetPaymentSystemKey(IPaymentType paymentType);
        IOrder GetOrderById(Guid orderId);
        IOrder TryGetOrderById(Guid orderId);
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool excludeDeliveryOrders = false);
        string TryGetOrderExternalDataByKey(IOrder order, string key);
        IEditSession CreateEditSession();
        void SubmitChanges(IEditSession editSession, ICredentials credentials);
        void AddWarningMessage(string message, string sender, TimeSpan? timeout = null);
        void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null);
        bool TryExecuteUiOperation(Action<IViewManager> uiOperation);
    }

    public interface IPaymentDataContext
    {
        string GetCustomData();
    }

    public interface IReceiptPrinter
    {
    }

    public interface IPaymentProcessor
    {
        string PaymentSystemKey { get; }
        string PaymentSystemName { get; }
        void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context);
        void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
        void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager);
        void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context);
        void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context);
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static void AddOrderExternalData(this IOperationService operationService, string key, string value, bool isPublic, Editors.Stubs.IOrderStub order, ICredentials credentials)
        {
            var session = operationService.CreateEditSession();
            session.AddOrderExternalData(key, value, isPublic, order);
            operationService.SubmitChanges(session, credentials);
        }

        public static void DeletePaymentItem(this IOperationService operationService, IPaymentItem paymentItem, Editors.Stubs.IOrderStub order, ICredentials credentials)
        {
            var session = operationService.CreateEditSession();
            session.DeletePaymentItem(paymentItem, order);
            operationService.SubmitChanges(session, credentials);
        }
    }
}

namespace Resto.Front.Api.Editors
{
    using Resto.Front.Api.Editors.Stubs;

    public interface IEditSession
    {
        INewPaymentItemStub AddPaymentItem(decimal paymentSum, IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order, IOrderGuestItemStub guest = null);
        void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order);
        void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order);
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    public interface IOrderStub
    {
        Guid Id { get; }
    }

    public interface IOrderGuestItemStub
    {
    }

    public interface INewPaymentItemStub
    {
    }
}

namespace Resto.Front.Api.OperationContexts
{
    public interface INavigatingToPaymentScreenOperationContext
    {
    }
}

namespace Resto.Front.Api.UI
{
    public interface IViewManager
    {
        void ShowOkPopup(string title, string message);
        string ShowKeyboard(string caption);
    }
}

namespace Resto.Front.Api.Exceptions
{
    public class FrontApiException : Exception
    {
        public FrontApiException(string message) : base(message) { }
    }

    public sealed class PaymentActionFailedException : FrontApiException
    {
        public PaymentActionFailedException(string message, bool keepInOrder = false) : base(message) => KeepInOrder = keepInOrder;

        public bool KeepInOrder { get; }
    }

    public sealed class LicenseRestrictionException : FrontApiException
    {
        public LicenseRestrictionException(string message) : base(message) { }
    }

    public sealed class EntityModifiedException : FrontApiException
    {
        public EntityModifiedException(string message) : base(message) { }
    }

    public sealed class ConstraintViolationException : FrontApiException
    {
        public ConstraintViolationException(string message) : base(message) { }
    }
}
