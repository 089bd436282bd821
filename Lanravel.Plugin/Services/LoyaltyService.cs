/*
 * Links a Lanravel loyalty client to a front order and exchanges the order's contents with the
 * Lanravel service. A recognised scan is checked with IsClient, and the client id is stored on the
 * order as external data. On entering the payment screen, Calculation prices the items, its
 * response is stored as pre-authorization info, and IPaymentService replaces the bonus payment. At
 * payment the stored info is reconciled with the bonus sum actually entered, trimmed by
 * AdjustBonuses if smaller, and sent to PreAuthorization; refund resends the stored info. The
 * scan, payment-screen and payment handlers first check PluginEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Lanravel.Client.Extensions;
using Lanravel.Client.Interfaces;
using Lanravel.Client.Models;
using Lanravel.Core.Extensions;
using Lanravel.Core.Interfaces;
using Plugin.Sdk.Extensions;
using Plugin.Sdk.Interfaces;
using Resto.Front.Api;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;
using Serilog;
using ModifierSchemaType = Lanravel.Client.Models.ModifierSchemaType;
using OrderPaymentType = Lanravel.Client.Models.OrderPaymentType;
using PreAuthorizationBody = Lanravel.Client.Models.PreAuthorizationBody;


namespace Lanravel.Core.Services;

public sealed class LoyaltyService : ILoyaltyService
{
    /// <summary>
    /// A scan counts as a client code only when it is this prefix followed by exactly
    /// LanravelClientIdLength more characters.
    /// </summary>
    private const string QrPrefix = "000000000";
    private const int LanravelClientIdLength = 6;
    /// <summary>
    /// Optional hook that GetBonusCount applies to the request body before Calculation; when null
    /// the body is sent as built.
    /// </summary>
    private readonly Func<PreAuthorizationBody, PreAuthorizationBody> _changeItems;
    private readonly Plugin.Sdk.Services.ConfigurationService<LanravelConfig> _configurationService;
    private readonly IExternalDataService _externalDataService;
    private readonly IPaymentService _paymentService;
    private readonly ICredentials _credentials;
    private readonly IViewService _viewService;
    private readonly ILanravelClient _lanravelClient;
    private readonly ILogger _logger;

    public LoyaltyService(
        IExternalDataService externalDataService,
        IPaymentService paymentService,
        ICredentials credentials,
        IViewService viewService,
        ILanravelClient lanravelClient,
        ILogger logger,
        Plugin.Sdk.Services.ConfigurationService<LanravelConfig> configurationService,
        Func<PreAuthorizationBody, PreAuthorizationBody>? changeItems = null)
    {
        _configurationService = configurationService;
        _changeItems = changeItems;
        _externalDataService = externalDataService;
        _paymentService = paymentService;
        _credentials = credentials;
        _viewService = viewService;
        _lanravelClient = lanravelClient;
        _logger = logger;
    }

    /// <summary>
    /// Returns true when the scan was taken as a Lanravel code, so the caller stops processing it.
    /// Returns false when the plugin is off, the value has another format, or an exception occurs.
    /// </summary>
    public bool OnIikoBarcodeScanned((string scannedValue, IOrder order, IOperationService operationService, IViewManager viewManager) tuple)
    {
        try
        {
            if (!_configurationService.Get().PluginEnabled)
            {
                return false;
            }

            _logger.Information("Iiko barcode scanned: {Barcode}", tuple.scannedValue);
            var lanravelClientId = GetLanravelClientIdFromScan(tuple.scannedValue);
            _logger.Information("Lanravel client id from scan: {LanravelClientId}", lanravelClientId);
            if (lanravelClientId.HasValue)
            {
                // On failure TryAuthorizate always sets errorMessage, so the null-forgiving use in
                // the dialog call holds.
                if (!TryAuthorizate(lanravelClientId.Value, tuple.order, tuple.operationService, out var errorMessage))
                {
                    _viewService.ShowCheckInErrorDialog(errorMessage!, tuple.operationService, tuple.order,
                        tuple.viewManager);
                }

                // Returns true even after a failed authorization: the scan was recognised, and the
                // error is shown in the dialog instead.
                return true;
            }

            return false;
        }
        catch (Exception e)
        {
            // Any exception is logged and reported as "not handled" rather than propagated to the
            // scan pipeline.
            _logger.Error(e, "Ошибка при обработке события скана");
            return false;
        }
    }

    /// <summary>
    /// Returns null unless the format matches and the id part parses as an int. Example: the prefix
    /// followed by "012345" gives length 15, and the six characters parse to 12345.
    /// </summary>
    public int? GetLanravelClientIdFromScan(string scannedValue)
    {
        if (scannedValue.StartsWith(QrPrefix) && scannedValue.Length == QrPrefix.Length + LanravelClientIdLength)
        {
            var id = scannedValue.Substring(QrPrefix.Length, LanravelClientIdLength);
            if (int.TryParse(id, out var lanravelClientId))
            {
                return lanravelClientId;
            }
        }

        return null;
    }

    /// <summary>
    /// Runs its checks in order: plugin enabled, service reachable, success status, and a client id
    /// in OwnerInfo. Only when all pass does it mark the order and store the client id.
    /// errorMessage is null only on success.
    /// </summary>
    public bool TryAuthorizate(
        int lanravelClientId,
        IOrder order,
        IOperationService operationService,
        out string? errorMessage)
    {
        if (!_configurationService.Get().PluginEnabled)
        {
            errorMessage = "Терминальная группа не настроена.";
            return false;
        }

        _logger.Information("Идет проверка клиента...");
        errorMessage = null;
        var isClientResponse = _lanravelClient.IsClient(lanravelClientId);
        // A timeout is checked before the status code, so loss of connection gets its own message
        // instead of the generic failure text.
        if (isClientResponse.IsTimeout())
        {
            errorMessage = "Отсутствует связь с биржей бонусов LANRAVEL.";
            return false;
        }

        if (!isClientResponse.IsSuccessStatusCode)
        {
            // The trimmed response body is preferred as the user-facing message; ErrorMessage is
            // used only when there is no content.
            errorMessage = isClientResponse.Content?.Trim() ?? isClientResponse.ErrorMessage;
            return false;
        }

        if (isClientResponse.Data.OwnerInfo?.ClientId == null)
        {
            errorMessage = "Не найден клиент LANRAVEL.";
            return false;
        }

        // Failing to set the OLAP marker is logged but does not stop authorization; the client id
        // is still stored below.
        try
        {
            order.SetLanravelOlapMarker(operationService, _credentials);
        }
        catch (Exception e)
        {
            _logger.Error(e, "Не удалось установить маркер для олап отчетов");
        }

        // The stored client id is what GetBonusCount and PayAction read later; without it both
        // skip all Lanravel logic.
        order.SetLanravelClientId(lanravelClientId, _externalDataService);
        operationService.AddNotificationMessage("Клиент LANRAVEL успешно отсканирован");
        return true;
    }

    public void
        NavigatingOnPaymentScreenAction((IOrder order, IPointOfSale pointOfSale, IOperationService operationService, IViewManager viewManager, INavigatingToPaymentScreenOperationContext _) tuple)
    {
        if (!_configurationService.Get().PluginEnabled)
        {
            return;
        }

        // GetBonusCount calls Calculation and stores the response on the order, which PayAction
        // later relies on.
        var bonus = GetBonusCount(tuple.order);
        // Replaces any existing bonus payment with the calculated amount and returns the amount
        // actually added; it returns 0 when nothing was added.
        var res = _paymentService.UpdateBonusPayment(tuple.order, bonus, tuple.operationService);
        if (res > 0)
        {
            _viewService.ShowPaymentNotification(tuple.operationService, tuple.order,
                _paymentService.GetBonusPaymentType()?.Name, res.ToString(), tuple.viewManager);
        }
        else
        {
            _logger.Information("Для заказа {Num}:{Id} не будет применено списание", tuple.order.Number, tuple.order.Id);
        }
    }

    /// <summary>
    /// Builds the order body, sends it to Calculation and returns bonus plus discount totals.
    /// Example: BonusTotal 80 and DiscountTotal 20 give 100. Returns 0 when no client is linked or
    /// the call fails, and in that case stored pre-authorization info is not updated.
    /// </summary>
    public decimal GetBonusCount(IOrder order)
    {
        var lanravelClientId = order.GetLanravelClientId(_externalDataService);
        if (!lanravelClientId.HasValue)
        {
            _logger.Debug("К заказу не привязывали клиента lanravel, логика взаимодейсвтия будет пропущена");
            return 0;
        }

        var preAuthorizationBody = GetLanravelOrder(order, lanravelClientId.Value);


        if (_changeItems != null) preAuthorizationBody = _changeItems(preAuthorizationBody);

        var response = _lanravelClient.Calculation(preAuthorizationBody);
        if (!response.IsSuccessStatusCode)
            return 0;
        // This saved response is the info that CollectPaymentPreAuthorization checks the entered
        // payment against.
        order.SetPreAuthorizationInfo(response.Data, _externalDataService);
        return response.Data.BonusTotal + response.Data.DiscountTotal;
    }

    /// <summary>
    /// Only PaymentActionFailedException leaves this method, which blocks the payment. Any other
    /// exception is logged and swallowed, and the payment goes ahead without pre-authorization.
    /// </summary>
    public void PayAction(decimal sum, IOrder order)
    {
        try
        {
            if (!_configurationService.Get().PluginEnabled)
            {
                throw new PaymentActionFailedException("Терминальная группа не настроена.");
            }
            var lanravelClientId = order.GetLanravelClientId(_externalDataService);
            if (!lanravelClientId.HasValue)
            {
                _logger.Information("Заказ закрыт без привязанного клиента lanravel, логика взаимодействия пропущена");
                return;
            }

            // A null body means a bonus payment exists but no Calculation response was stored on
            // the order.
            var body = CollectPaymentPreAuthorization(order, lanravelClientId.Value);
            if (body == null)
            {
                _logger.Error("При переходе к экрану оплаты был пропущен запрос PreAuthorization, нет возможности проверить скидку.");
                throw new PaymentActionFailedException("При переходе к экрану оплаты был пропущен запрос PreAuthorization, нет возможности проверить скидку.");
            }


            var response = _lanravelClient.PreAuthorization(body);
            if (response.IsTimeout())
            {
                throw new PaymentActionFailedException(
                    "Ошибка соединения с биржей бонусов LANRAVEL. Списание баллов недоступно,\r\n" +
                    "попробуйте позже или уберите баллы из заказа для\r\n" +
                    "осуществления накопления.\r\n");
            }

            if (!response.IsSuccessStatusCode)
            {
                // With a failed status, the amount message is used only when response data is
                // present and the entered sum exceeds its BonusTotal. A null Data makes the
                // comparison false, so the generic message is thrown.
                if (sum > response.Data?.BonusTotal)
                {
                    throw new PaymentActionFailedException(
                        $"Доступная сумма ОЕМ {response.Data.BonusTotal} рублей меньше указанной {sum} рублей, необходимо указать допустимое значение.");
                }

                throw new PaymentActionFailedException("Ошибка соединения с сервисом LANRAVEL.");
            }

            // The successful response replaces the stored info, so RefundAction later sends what
            // was actually pre-authorized.
            order.SetPreAuthorizationInfo(response.Data, _externalDataService);
        }
        catch (PaymentActionFailedException)
        {
            // Rethrown unchanged so the front shows the payment-failure text; the next catch would
            // otherwise swallow it.
            throw;
        }
        catch (Exception e)
        {
            _logger.Error(e, e.Message);
        }
    }

    /// <summary>
    /// Sends the stored pre-authorization info back as a refund body without card info. A timeout
    /// or non-success status throws to block the refund.
    /// </summary>
    public void RefundAction(IOrder order)
    {
        _logger.Information("Сработал метод возврата для заказа {Num}:{Id}", order.Number, order.Id);
        var info = order.GetPreAuthorizationInfo(_externalDataService);
        var body = ConvertResponseToBody(info, order.Id);
        var result = _lanravelClient.Refund(body);
        if (result.IsTimeout())
            throw new PaymentActionFailedException("Нет связи с биржей бонусов") { HelpLink = "Timeout" };
        if (!result.IsSuccessStatusCode)
            throw new PaymentActionFailedException("Ошибка возврата от биржи бонусов: " + result.Content);
    }

    /// <summary>
    /// With no bonus payment, the body is a plain accumulation request. Otherwise the entered
    /// amount must lie between the stored DiscountTotal and BonusSum. Example: DiscountTotal 20,
    /// BonusSum 100 and payment 90 pass both checks and go to AdjustBonuses. A payment of 10 or 120
    /// throws.
    /// </summary>
    private PreAuthorizationBody? CollectPaymentPreAuthorization(IOrder order, int lanravelClientId)
    {
        var payment = _paymentService.GetBonusCount(order);
        if (payment != 0)
        {
            var info = order.GetPreAuthorizationInfo(_externalDataService);
            if (info == null)
            {
                return null;
            }

            if (payment < info.DiscountTotal)
                throw new PaymentActionFailedException($"Минимальный размер LANRAVEL бонусов для заказа - {info.DiscountTotal}");

            if (payment > info.BonusSum)
                throw new PaymentActionFailedException($"Доступная сумма ОЕМ {info.BonusSum} рублей меньше указанной {payment} рублей, необходимо указать допустимое значение.");

            var body = ConvertResponseToBody(info, order.Id, lanravelClientId);

            // A payment equal to BonusSum sends the stored figures unchanged. Only a smaller
            // payment needs per-item bonuses reduced.
            if (payment < info.BonusSum)
            {
                AdjustBonuses(body, payment);
            }

            return body;
        }

        // The accumulation flag zeroes each item's bonus and discount, so the request earns points
        // without redeeming any.
        return GetLanravelOrder(order, lanravelClientId, true);
    }

    private PreAuthorizationBody GetLanravelOrder(IOrder order, int lanravelClientId, bool accumulation = false)
    {
        var body = new PreAuthorizationBody
        {
            ExternalId = order.Id,
            Timestamp = DateTime.UtcNow,
            Items = ConvertOrderItems(order),
            CardInfo = new CardInfo { QrNumber = lanravelClientId }
        };
        // Total is the sum of item amounts, which already reflect the order's result sums after
        // discounts.
        body.Total = body.Items.Sum(x => x.Amount);
        if (accumulation)
        {
            body.Items.ForEach(x =>
            {
                x.Bonus = 0;
                // Discount is set to an explicit "None" object rather than null.
                x.Discount = new() { Type = "None", Value = 0, Amount = 0 };
            });
        }

        return body;
    }

    /// <summary>
    /// Flattens the order into Lanravel items: products and service items as one line each,
    /// compound items as one line per component. Each is followed by its non-free modifiers. Other
    /// item kinds are left out.
    /// </summary>
    private List<OrderItem> ConvertOrderItems(IOrder order)
    {
        List<OrderItem> lanravelItems = new();
        foreach (var item in order.Items)
        {
            if (item is IOrderProductItem productItem)
            {
                AddProductItem(lanravelItems, productItem);
            }
            else if (item is IOrderCompoundItem compoundItem)
            {
                AddCompoundItem(lanravelItems, compoundItem);
            }
            else if (item is IOrderServiceItem serviceItem)
            {
                AddServiceItem(lanravelItems, serviceItem);
            }
        }

        // Index is set to each item's position in the list, and AdjustBonuses walks items by this
        // value.
        lanravelItems?.ForEach(item => item.Index = lanravelItems.IndexOf(item));

        return lanravelItems;
    }

    private void AddProductItem(List<OrderItem> lanravelItems, IOrderProductItem productItem)
    {
        lanravelItems.Add(new OrderItem
        {
            Name = productItem.Product.Name,
            Measure = productItem.Product.MeasuringUnitName ?? "шт.",
            Barcode = productItem.Product.Number,
            Price = productItem.ResultSum / productItem.Amount,
            Quantity = productItem.Amount,
            Amount = productItem.ResultSum,
        });

        AddModifierItems(lanravelItems, productItem.AssignedModifiers);
    }

    /// <summary>
    /// Each present component becomes its own line with Quantity 1 and its own ResultSum. The
    /// component modifiers follow each line, and the common modifiers are added after both
    /// components.
    /// </summary>
    private void AddCompoundItem(List<OrderItem> lanravelItems, IOrderCompoundItem compoundItem)
    {
        if (compoundItem.PrimaryComponent != null)
        {
            lanravelItems.Add(new OrderItem
            {
                Name = compoundItem.PrimaryComponent.Product.Name,
                Measure = compoundItem.PrimaryComponent.Product.MeasuringUnitName ?? "шт.",
                Barcode = compoundItem.PrimaryComponent.Product.Number,
                Price = compoundItem.PrimaryComponent.ResultSum / compoundItem.Amount,
                Quantity = 1,
                Amount = compoundItem.PrimaryComponent.ResultSum,
            });

            AddModifierItems(lanravelItems, compoundItem.PrimaryComponent.Modifiers);
        }

        if (compoundItem.SecondaryComponent != null)
        {
            lanravelItems.Add(new OrderItem
            {
                Name = compoundItem.SecondaryComponent.Product.Name,
                Measure = compoundItem.SecondaryComponent.Product.MeasuringUnitName ?? "шт.",
                Barcode = compoundItem.SecondaryComponent.Product.Number,
                Price = compoundItem.SecondaryComponent.ResultSum / compoundItem.Amount,
                Quantity = 1,
                Amount = compoundItem.SecondaryComponent.ResultSum,
            });

            AddModifierItems(lanravelItems, compoundItem.SecondaryComponent.Modifiers);
        }

        AddModifierItems(lanravelItems, compoundItem.CommonModifiers);
    }

    private void AddServiceItem(List<OrderItem> lanravelItems, IOrderServiceItem serviceItem)
    {
        lanravelItems.Add(new OrderItem
        {
            Name = serviceItem.Service?.Name,
            Measure = serviceItem.Service?.MeasuringUnitName ?? "шт.",
            Barcode = serviceItem.Service?.Number,
            Price = serviceItem.ResultSum,
            Quantity = 1,
            Amount = serviceItem.ResultSum,
        });
    }

    private void AddModifierItems(List<OrderItem> lanravelItems, IReadOnlyList<IOrderModifierItem> modifiers)
    {
        // A null modifier list adds nothing.
        if (modifiers == null)
            return;

        foreach (var modifier in modifiers)
        {
            // Modifiers with a zero result sum are not sent, so free additions never appear as
            // items.
            if (modifier.ResultSum == 0)
                continue;

            var lanravelItem = new OrderItem
            {
                Name = modifier.Product.Name,
                Measure = modifier.Product?.Scale?.Name ?? "шт.",
                Barcode = modifier.Product.Number,
                Price = modifier.ResultSum / modifier.Amount,
                Quantity = modifier.Amount,
                Amount = modifier.ResultSum,
            };

            lanravelItems.Add(lanravelItem);
        }
    }

    /// <summary>
    /// Rebuilds a request body from a stored response, reusing its totals and items. Card info is
    /// attached only when cardQrNumber is given, so refund bodies carry none.
    /// </summary>
    private PreAuthorizationBody ConvertResponseToBody(
        PreAuthorizationResponse response,
        Guid externalId,
        decimal? cardQrNumber = null)
    {
        return new PreAuthorizationBody
        {
            ExternalId = externalId,
            Total = response.Total,
            DiscountTotal = response.DiscountTotal,
            BonusTotal = response.BonusTotal,
            CardInfo = cardQrNumber.HasValue ? new CardInfo { QrNumber = (int)cardQrNumber.Value } : null,
            Items = response.Items,
        };
    }

    /// <summary>
    /// Lowers item bonuses, starting from the highest Index, until bonus plus discount equals the
    /// entered payment. Example: BonusTotal 100, DiscountTotal 20 and payment 90 give a difference
    /// of 30. If the last item has bonus 50, it drops to 20, earlier items are untouched, and
    /// BonusTotal becomes 70, so 70 + 20 = 90.
    /// </summary>
    private void AdjustBonuses(PreAuthorizationBody body, decimal realPayment)
    {
        decimal totalBonuses = body.BonusTotal.GetValueOrDefault();
        decimal totalDiscounts = body.DiscountTotal.GetValueOrDefault();

        decimal totalRedeemed = totalBonuses + totalDiscounts;
        decimal difference = totalRedeemed - realPayment;

        // Nothing to reduce when the payment already covers the redeemed total.
        if (difference <= 0) return;

        decimal remainingBonuses = totalBonuses;
        decimal totalAllocated = 0;

        // Сортируем позиции по убыванию индекса
        var sortedItems = body.Items.OrderByDescending(i => i.Index).ToList();

        foreach (var item in sortedItems)
        {
            decimal itemBonus = item.Bonus.GetValueOrDefault();
            decimal itemDiscount = item.Discount.Amount;

            // Уменьшаем только если нужно "отдать деньги"
            decimal decrement = Math.Min(difference - totalAllocated, itemBonus);
            // Once the full difference is allocated, decrement becomes 0 and the remaining items
            // are skipped.
            if (decrement > 0)
            {
                item.Bonus = itemBonus - decrement;
                remainingBonuses -= decrement;
                totalAllocated += decrement;

                if (item.OldPrice.HasValue)
                {
                    // Обновляем цену
                    decimal newPrice = item.OldPrice.Value
                                       - (item.Bonus.GetValueOrDefault() / item.Quantity)
                                       - (item.Discount.Amount / item.Quantity);

                    // The new price is the old price minus the per-unit bonus and discount,
                    // rounded to 2 places. Example: OldPrice 100, Quantity 2, bonus 20 and
                    // discount 10 give 100 - 10 - 5 = 85 and Amount 170.
                    item.Price = Math.Round(newPrice, 2);
                    item.Amount = Math.Round(item.Quantity * item.Price, 2);
                }
                else
                {
                    // Items from the stored response must carry OldPrice; without it the adjusted
                    // price cannot be computed, and PayAction logs this and lets the payment
                    // proceed.
                    throw new InvalidOperationException("Для корректировки бонусов требуется поле OldPrice в OrderItem.");
                }
            }
        }

        // Обновляем общую сумму бонусов в PreAuthorizationBody
        body.BonusTotal = remainingBonuses;
        // Total is recomputed from the adjusted item amounts, not from the original total.
        body.Total = body.Items.Sum(item => item.Amount);

        // Проверка консистентности
        if (Math.Round(body.BonusTotal.Value + body.DiscountTotal.Value, 2) != Math.Round(realPayment, 2))
        {
            // Rounding of per-item prices can leave the totals off by cents; this is only logged
            // and the body is still sent.
            _logger.Warning($"Корректировка бонусов привела к ошибке округления или логической ошибке. Ожидалось: {realPayment}, Фактически: {body.BonusTotal.Value + body.DiscountTotal.Value}");
        }
    }
}
