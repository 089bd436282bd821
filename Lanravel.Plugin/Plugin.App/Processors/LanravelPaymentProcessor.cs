/*
 * Adds a bonus payment type to the Resto front API and hands the actual charge and refund to
 * ILoyaltyService. Pay forwards the sum and order to PayAction. ReturnPayment resolves the order
 * through the injected operation service and calls RefundAction. CollectData stops the type from
 * being added when the payment context carries no custom data. The remaining callbacks only log
 * their call, and both yes/no callbacks return false. Register hands this instance to
 * PluginContext.Operations.RegisterPaymentSystem and returns the registration handle, or null if
 * that call throws.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.UI;
using Lanravel.Core;
using Lanravel.Core.Interfaces;
using Serilog;
using System;

namespace Plugin.App.Processors
{
    /// <summary>
    /// Deriving from MarshalByRefObject means callers in another application domain reach this
    /// object through a proxy rather than a serialized copy.
    /// </summary>
    public sealed class LanravelPaymentProcessor : MarshalByRefObject, IPaymentProcessor
    {
        /// <summary>
        /// Injected at construction and used only by ReturnPayment to resolve an order id; Pay
        /// receives its own operationService argument, which it ignores.
        /// </summary>
        readonly IOperationService _operationService;
        readonly ILoyaltyService _loyaltyService;
        readonly ILogger _logger;

        /// <summary>
        /// Both values come from LanravelConstants, so the key and name stay the same wherever the
        /// constants are used.
        /// </summary>
        public string PaymentSystemKey => LanravelConstants.BonusSystemKey;
        public string PaymentSystemName => LanravelConstants.BonusSystemName;

        public LanravelPaymentProcessor(IOperationService operationService, ILoyaltyService loyaltyService, ILogger logger)
        {
            _operationService = operationService;
            _loyaltyService = loyaltyService;
            _logger = logger;
        }

        /// <summary>
        /// The log line follows PayAction, so it is written only when PayAction returns without
        /// throwing; any exception from PayAction goes straight to the caller.
        /// </summary>
        public void Pay(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IOperationService operationService, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            _loyaltyService.PayAction(sum, order);
            _logger.Information("Call {MethodName}", nameof(Pay));
        }

        public bool CanPaySilently(decimal sum, Guid? orderId, Guid paymentTypeId, IPaymentDataContext context)
        {
            _logger.Information("Call {MethodName}", nameof(CanPaySilently));
            // Always false, whatever the sum, order or context.
            return false;
        }

        public void CollectData(Guid orderId, Guid paymentTypeId, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // PaymentActionFailedException is rethrown so the caller sees the refusal. Any other
            // exception is logged and swallowed, so CollectData then returns normally. For
            // example, a null context fails with a NullReferenceException and is only logged.
            try
            {
                // SHOW EXCEPTION FOR MANUAL ADDING
                if (string.IsNullOrWhiteSpace(context.GetCustomData()))
                {
                    // A null, empty or whitespace custom-data string counts as a manual add, so
                    // only a context with non-blank custom data gets past this check.
                    throw new PaymentActionFailedException("Данный тип оплаты не может быть добавлен вручную.", false);
                }
            }
            catch (PaymentActionFailedException)
            {
                // A bare throw keeps the original stack trace.
                throw;
            }
            catch(Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        public void EmergencyCancelPayment(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Information("Call {MethodName}", nameof(EmergencyCancelPayment));
        }

        public void EmergencyCancelPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.Information("Call {MethodName}", nameof(EmergencyCancelPaymentSilently));
        }

        public void OnPaymentAdded(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operations,
            IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Information("Call {MethodName}", nameof(OnPaymentAdded));
        }

        public bool OnPreliminaryPaymentEditing(IOrder order, IPaymentItem paymentItem, IUser cashier,
            IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context
            )
        {
            _logger.Information("Call {MethodName}", nameof(OnPreliminaryPaymentEditing));
            // Always false, whatever the order or payment item.
            return false;
        }

        public void PaySilently(decimal sum, IOrder order, IPaymentItem paymentItem, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.Information("Call {MethodName}", nameof(PaySilently));
        }

        public void ReturnPayment(decimal sum, Guid? orderId, Guid paymentTypeId,
            Guid transactionId, IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer,
            IViewManager viewManager, IPaymentDataContext context)
        {
            // Returns without refunding when no order id is given or the id resolves to no order,
            // so RefundAction only ever receives an existing order.
            _logger.Information("Call {MethodName}", nameof(ReturnPayment));

            if (!orderId.HasValue)
                return;

            var order = _operationService.TryGetOrderById(orderId.Value);
            if (order == null)
                return;

            _loyaltyService.RefundAction(order);
        }

        public void ReturnPaymentWithoutOrder(decimal sum, Guid? orderId, Guid paymentTypeId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IViewManager viewManager)
        {
            _logger.Information("Call {MethodName}", nameof(ReturnPaymentWithoutOrder));
        }

        public void ReturnPaymentSilently(decimal sum, Guid? orderId, Guid paymentTypeId, Guid transactionId,
            IPointOfSale pointOfSale, IUser cashier, IReceiptPrinter printer, IPaymentDataContext context)
        {
            _logger.Information("Call {MethodName}", nameof(ReturnPaymentSilently));
        }

        public void OnPaymentDeleting(IOrder order, IPaymentItem paymentItem, IUser cashier, IOperationService operationService, IReceiptPrinter printer, IViewManager viewManager, IPaymentDataContext context)
        {
            _logger.Information("Call {MethodName}", nameof(OnPaymentDeleting));
        }

        /// <summary>
        /// Logs through the static Serilog Log rather than the injected _logger. A licence
        /// restriction or any other failure is logged, and null is returned, so callers must check
        /// the handle for null before disposing it.
        /// </summary>
        public IDisposable Register()
        {
            IDisposable processor = null;
            try
            {
                processor = PluginContext.Operations.RegisterPaymentSystem(this);
                Log.Information("{ProcessorName} was registered.", nameof(LanravelPaymentProcessor));
            }
            catch (LicenseRestrictionException ex)
            {
                Log.Error(ex, "{ProcessorName} was not registered.", nameof(LanravelPaymentProcessor));
            }
            catch (Exception ex)
            {
                Log.Error(ex, ex.Message);
            }

            return processor;
        }
    }
}
