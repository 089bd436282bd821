/*
 * Reverses bonus refunds and confirms closed orders with the loyalty server, from a worker built
 * with a five-second interval. Each Elapsed call first runs RefundOrders over refunded orders that
 * are already confirmed and flagged for refund. It then picks this terminal's orders closed within
 * the last day that still need confirmation. For each such order it may record a zero bonus
 * payment, sends the stored pre-authorization totals through the client, and writes a confirmed
 * flag into the order's external data. NeedsConfirmation and IsConfirmed read that flag, so a
 * confirmed order leaves the confirmation query and becomes eligible for the refund pass.
 */
using Awesome.Worker.Base;
using Lanravel.Client.Exceptions;
using Lanravel.Client.Extensions;
using Lanravel.Client.Interfaces;
using Lanravel.Core.Extensions;
using Lanravel.Core.Interfaces;
using Plugin.Sdk.Attributes;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Exceptions;
using Serilog;
using System;
using System.Linq;

namespace Lanravel.Core.Workers
{
    [Precreation]
    public class LanravelConfirmationWorker : BaseWorker
    {
        /// <summary>
        /// External-data key whose value is the text of a bool; MarkSent writes "True", which
        /// bool.TryParse reads back.
        /// </summary>
        private const string ConfirmedKey = "lanravel-confirmed";
        private readonly Guid _terminalId;
        private readonly IOperationService _operationService;
        private readonly IExternalDataService _externalDataService;
        private readonly ILoyaltyService _loyaltyService;
        private readonly IPaymentService _paymentService;
        private readonly ILanravelClient _lanravelClient;

        public LanravelConfirmationWorker(
            IOperationService operationService,
            ILoyaltyService loyaltyService,
            IPaymentService paymentService,
            IExternalDataService externalDataService,
            ILanravelClient lanravelClient,
            ILogger logger) : base("LanravelConfirmationWorker", 5.Seconds(), logger)
        {
            _lanravelClient = lanravelClient;
            _operationService = operationService;
            _externalDataService = externalDataService;
            _loyaltyService = loyaltyService;
            _paymentService = paymentService;

            // The terminal id is read once here. Start is called last, after every field that
            // Elapsed reads has been set.
            _terminalId = _operationService.GetHostTerminal().Id;
            Start();
        }

        /// <summary>
        /// Refunds run before confirmations on every call. Because of the one-day CloseTime filter,
        /// an order still unconfirmed a day after closing leaves the query and is never retried.
        /// </summary>
        public override void Elapsed()
        {
            // reversal payment LANRAVEL Bonus for refunded orders
            RefundOrders();

            // Отбираем заказы текущего терминала, закрытые за последние сутки,
            // которые требуют подтверждения
            var bonusTransactions = _operationService.GetOrders(false, true)
                .Where(x => x.Status >= Resto.Front.Api.Data.Orders.OrderStatus.Closed)
                .Where(x => x.LastChangedTerminalId.Equals(_terminalId))
                .Where(x => x.CloseTime != null && x.CloseTime > DateTime.Now - 1.Days())
                .Where(NeedsConfirmation)
                .ToList();

            // Returns early when nothing needs confirmation, so nothing is logged for an empty
            // tick.
            if (!bonusTransactions.Any())
            {
                return;
            }

            Logger.Information("Подтверждению подлежат заказы: {Orders}",
                bonusTransactions.Select(x => $"[{x.Number}:{x.Id}]"));

            bonusTransactions.ForEach(order =>
            {
                try
                {
                    // An order with no bonus payment gets a zero-sum PayAction first. If that
                    // throws PaymentActionFailedException, the empty catch below skips the order
                    // without marking it, so it is tried again on the next call.
                    if(_paymentService.GetBonusCount(order) == 0)
                    {
                        _loyaltyService.PayAction(0, order);
                    }

                    var confirmResponse = _lanravelClient.Confirmation(ConvertToConfirmationOrder(order));
                    // A null response or a timeout leaves the order unmarked, so it is retried on
                    // later calls while it is still within the one-day window.
                    if(confirmResponse == null || confirmResponse.IsTimeout())
                    {
                        Logger.Information("Не удалось подтвердить заказ {Num}:{Id}.", order.Number, order.Id);
                        return;
                    }

                    // A rejected confirmation is logged and then marked as sent, so it is not
                    // retried.
                    if (!confirmResponse.IsSuccessStatusCode)
                    {
                        Logger.Error("Ошибка в ответе подтверждении заказа {Num}:{Id}: {Error}", order.Number, order.Id, confirmResponse.Data);
                        MarkSent(order);
                        return;
                    }

                    MarkSent(order);
                }
                catch(PaymentActionFailedException) { }
                catch (Exception ex)
                {
                    // Any other failure is also marked as sent, so it is not retried.
                    Logger.Error(ex, "Ошибка при подтверждении заказа {Num}:{Id}: {Error}", order.Number, order.Id, ex.Message);
                    MarkSent(order);
                }
            });
        }

        /// <summary>
        /// The totals are not recomputed from the order; they come from the pre-authorization info
        /// read through the external data service, and ExternalId is the order's own Id.
        /// </summary>
        private Client.Models.ConfirmationBody ConvertToConfirmationOrder(IOrder order)
        {
            var preAuthorizationResponse = order.GetPreAuthorizationInfo(_externalDataService);

            return new Client.Models.ConfirmationBody
            {
                ExternalId = order.Id,
                Total = preAuthorizationResponse.Total,
                BonusTotal = preAuthorizationResponse.BonusTotal,
                DiscountTotal = preAuthorizationResponse.DiscountTotal
            };
        }

        private void MarkSent(IOrder order)
        {
            Logger.Information("Заказ {Num}:{Id} помечен как отправленный", order.Number, order.Id);
            _externalDataService.SetOrderExternalData(ConfirmedKey, true.ToString(), order);
        }

        /// <summary>
        /// A stored flag that parses decides the result: "True" gives false. With no flag, or a
        /// value that does not parse, the order needs confirmation only if it has a Lanravel client
        /// id.
        /// </summary>
        private bool NeedsConfirmation(IOrder order)
        {
            if(bool.TryParse(_externalDataService.TryGetOrderExternalData(ConfirmedKey, order), out var confirmed))
            {
                return !confirmed;
            }
            return order.GetLanravelClientId(_externalDataService).HasValue;
        }
        
        /// <summary>
        /// A missing or unparseable flag counts as unconfirmed, so such orders never reach
        /// RefundOrders.
        /// </summary>
        private bool IsConfirmed(IOrder order)
        {
            if (bool.TryParse(_externalDataService.TryGetOrderExternalData(ConfirmedKey, order), out var confirmed))
            {
                return confirmed;
            }
            return false;
        }
        
        private void RefundOrders()
        {
            var refunds = _operationService.GetOrders(true, true)
                .Where(x => x.Status == Resto.Front.Api.Data.Orders.OrderStatus.Refunded)
                .Where(IsConfirmed)
                .Where(x => x.IsRefundRequested(_externalDataService))
                .ToList();

            // Each order must be refunded, flagged as confirmed and have a refund requested.
            if (refunds.Count > 0)
            {
                Logger.Information("Заказы с накоплением подлежащие возврату: {Orders}",
                    refunds.Select(x => $"[{x.Number}:{x.Id}]"));

                refunds.ForEach(x =>
                {
                    try
                    {
                        _loyaltyService.RefundAction(x);
                        // The order is marked as refunded only after RefundAction returns.
                        x.MarkAsRefunded(_externalDataService);
                    }
                    catch (PaymentActionFailedException ex)
                    {
                        // A PaymentActionFailedException whose HelpLink is "Timeout" leaves the
                        // order unmarked, so it is retried on the next call.
                        if ("Timeout".Equals(ex.HelpLink))
                            return;

                        // Если на стороне сервера лояльности не удалось найти транзакцию возврата
                        // помечаем заказ как возвращенный в плагине
                        Logger.Error(ex, "Ошибка сервера LANRAVEL при возврате заказа, заказ помечен как возвращенный");
                        // Any other server-side failure marks the order as refunded, so it is not
                        // retried.
                        x.MarkAsRefunded(_externalDataService);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error(ex, "Ошибка при возврате заказа, заказ помечен как возвращенный");
                        // An unexpected exception also marks the order as refunded, which ends
                        // retries for it.
                        x.MarkAsRefunded(_externalDataService);
                    }
                });
            }
        }
    }
}
