/*
 * Finds the payment type used for Lanravel bonuses and keeps the order's bonus payment at a
 * requested amount by deleting and re-adding it through the front API. The type is looked up by a
 * fixed name first and by payment system key second. GetBonusCount sums the order's payments of
 * that type, and UpdateBonusPayment uses that sum to decide whether to delete, add or leave the
 * payment. Each edit runs inside RetryIfEntityModified and re-reads the order by id on each
 * attempt.
 */
using System;
using System.Linq;
using Plugin.Sdk.Extensions;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using Polly;

namespace Lanravel.Core.Services;

public sealed class PaymentService : Interfaces.IPaymentService
{
    private readonly IOperationService _operationService;
    private readonly ICredentials _credentials;
    private readonly ILogger _logger;

    public PaymentService(IOperationService operationService, ICredentials credentials, ILogger logger)
    {
        _operationService = operationService;
        _credentials = credentials;
        _logger = logger;
    }

    /// <summary>
    /// A name match takes the first matching type. The key fallback needs exactly one match:
    /// several matches make SingleOrDefault throw, which is logged here and yields null.
    /// </summary>
    public IPaymentType GetBonusPaymentType()
    {
        var bonusPaymentType = _operationService.GetPaymentTypes().FirstOrDefault(i =>
            i.Name.Equals("Биржа бонусов", StringComparison.OrdinalIgnoreCase));

        if (bonusPaymentType == null)
        {
            try
            {
                bonusPaymentType = _operationService.GetPaymentTypes().SingleOrDefault(item =>
                            _operationService.GetPaymentSystemKey(item) == LanravelConstants.BonusSystemKey);
            }
            catch (InvalidOperationException e)
            {
                bonusPaymentType = null;
                _logger?.WithoutSentry().Error(e,
                    "Ошибка получения бонусного типа оплаты. По ключу бонусного типа оплаты настроено более одного платежа в iikoOffice");
            }
        }

        return bonusPaymentType;
    }


    public decimal GetBonusCount(IOrder order)
    {
        var paymentType = GetBonusPaymentType();
        if (paymentType == null) 
            return 0;
        
        // All payments of the bonus type are summed. Example: payments of 100 and 50 give 150, and
        // an order without the type gives 0.
        return order.Payments.Where(item => item.Type.Id == paymentType.Id).Sum(item => item.Sum);
    }
 

    /// <summary>
    /// Returns the bonus amount left on the order. An equal amount is left untouched. A failed
    /// deletion returns the current amount without adding. A request of 0 removes the payment and
    /// returns 0. A successful add returns the requested amount, and a failed add returns 0.
    /// </summary>
    public decimal UpdateBonusPayment(IOrder order, decimal bonuses, IOperationService operationService)
    {
        var currentBonuses = GetBonusCount(order);

        if (currentBonuses > 0)
        {
            if (currentBonuses == bonuses) 
                return currentBonuses;
            
            var pointsType = GetBonusPaymentType();
            try
            {
                RetryIfEntityModified(() =>
                {
                    // The order is re-read inside the retried action, so each attempt edits the
                    // latest version rather than the one that raised EntityModifiedException.
                    order = operationService.GetOrderById(order.Id);
                    // Only the first bonus payment is deleted, even though GetBonusCount sums all
                    // of them.
                    var payment = order.Payments.First(item => item.Type.Id == pointsType.Id);
                    operationService.DeletePaymentItem(payment, order, _credentials);
                });
            }
            catch (ConstraintViolationException e)
            {
                _logger.WithoutSentry().Error(e, "Не удалось удалить бонусы из заказа {Number}: {ErMsg}", order.Number, e.Message);
                return currentBonuses;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Не удалось удалить бонусы из заказа {Number}: {ErMsg}", order.Number, e.Message);
                return currentBonuses;
            }
        }

        if (bonuses > 0)
        {
            try
            {
                RetryIfEntityModified(() =>
                {
                    order = operationService.GetOrderById(order.Id);
                    var session = operationService.CreateEditSession();
                    var paymentType = GetBonusPaymentType();

                    session.AddPaymentItem(bonuses,
                        new ExternalPaymentItemAdditionalData
                        {
                            CustomData = Guid.NewGuid().ToString(),
                        },
                        paymentType, order);
                    try
                    {
                        operationService.SubmitChanges(session, _credentials);
                        _logger.Information("A bonus type has been added to the order in the amount of: {Points}", bonuses);
                    }
                    catch (InvalidOperationException e)
                    {
                        _logger.Information("A bonus type has not been added to the order: {ErMsg}", e.Message);
                        // Rethrown so the retry policy or the outer catch sees the failure; the
                        // outer catch then logs it and returns 0.
                        throw;
                    }
                });

                return bonuses;
            }
            catch (Exception e)
            {
                _logger.Error(e, "Failed to add bonus points: {ErrorMessage}", e.Message);
            }
        }

        return 0;
    }
    
    /// <summary>
    /// Polly retries only EntityModifiedException, so up to retryCount + 1 runs happen (4 by
    /// default). Other exceptions propagate at once, and the last EntityModifiedException is thrown
    /// to the caller.
    /// </summary>
    private void RetryIfEntityModified(Action actionToExecute, int retryCount = 3)
    {
        Policy.Handle<EntityModifiedException>()
            .Retry(retryCount,
                (ex, retryAttempt) =>
                    _logger.Information("Попытка {RetryAttempt} выполнить метод не удалась, ошибка: {ErrorMessage}", retryAttempt, ex.Message)
            ).Execute(actionToExecute);
    }
}
