/*
 * Runs the plug-in's cashier jobs as host commands through PluginFixture.Run, then checks the
 * printed messages, the current order's external data and the Exchange's transactions and
 * balances. A Run starting with "order" works on a new order, but client balances on the Exchange
 * carry over between tests. Work done in the background, like confirming closed orders, is awaited
 * with Until, which polls every 200 ms for up to 15 seconds.
 */
using Lanravel.Core.Services;
using Resto.Front.Api.Data.Orders;
using Serilog;
using Xunit;

namespace Lanravel.Plugin.Tests;

// One test a job of the plug-in, through the host stand-in and the bonus-exchange stand-in.
[Collection("plug-in")]
public class JobTests(PluginFixture fixture)
{
    private static async Task Until(Func<bool> condition)
    {
        for (var waited = 0; !condition(); waited += 200)
        {
            Assert.True(waited < 15000, "timed out");
            await Task.Delay(200);
        }
    }

    /// <summary>
    /// Null when the key is absent from the current order's external data.
    /// </summary>
    private string ExternalData(string key) => fixture.Host.Current.ExternalData.GetValueOrDefault(key);

    [Fact]
    public void StartRegistersWithTheExchangeAndTheSberPlugin()
    {
        // The registration is keyed by the terminal group id as a string, and its api key and
        // store id must appear in the plug-in's config.
        var (apiKey, storeId) = fixture.Exchange.Registrations[fixture.Host.TerminalsGroup.Id.ToString()];
        var config = File.ReadAllText(Path.Combine(fixture.ConfigFolder, "lanravel_config.xml"));
        Assert.Contains($"<ApiKey>{apiKey}</ApiKey>", config);
        Assert.Contains($"<StoreId>{storeId}</StoreId>", config);
        Assert.Contains("<PluginEnabled>true</PluginEnabled>", config);
        // The payment plug-in's config under the current directory receives the same api key.
        Assert.Contains($"<value>{apiKey}</value>", File.ReadAllText(fixture.SberConfig));
        Assert.True(fixture.Host.Run("order"));
        Assert.Equal(fixture.Host.Current.Id, fixture.Host.TryGetOrderById(fixture.Host.Current.Id).Id);
    }

    [Fact]
    public void SberConfigIsLeftAloneWhenItsFileIsMissing()
    {
        var previous = Environment.CurrentDirectory;
        // A fresh empty current directory has no payment plug-in config, so ConfigurateSber must
        // create nothing there.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory().FullName;
        try
        {
            new LanravelSberService(Log.Logger).ConfigurateSber("key");
            Assert.Empty(Directory.GetFileSystemEntries(Environment.CurrentDirectory));
        }
        finally
        {
            // Restored in finally, since the other tests rely on the fixture's root as current
            // directory.
            Environment.CurrentDirectory = previous;
        }
    }

    [Fact]
    public void ScannedQrBindsAKnownClientOnly()
    {
        // 999999 has the scan format but no client on the Exchange; 123456 alone lacks the format
        // and is left unhandled; only the seeded client in full form binds.
        Assert.Contains("Не найден клиент LANRAVEL", fixture.Run("order", "scan 000000000999999"));
        Assert.Contains("barcode not handled", fixture.Run("scan 123456"));
        Assert.Null(ExternalData("Lanravel Client Id"));
        Assert.Contains("Клиент LANRAVEL успешно отсканирован", fixture.Run("scan 000000000123456"));
        Assert.Equal("123456", ExternalData("Lanravel Client Id"));
    }

    [Fact]
    public void ButtonTakesTheTypedClientCodeAndRefusesAnEmptyOne()
    {
        // The first dialog answer is empty and refused; the second button press reads 654321.
        fixture.Answers.Type("", "654321");
        Assert.Contains("[warning] Код клиента должен содержать 6 цифр", fixture.Run("order", "button Биржа Бонусов"));
        Assert.Contains("успешно отсканирован", fixture.Run("button Биржа Бонусов"));
        Assert.Equal("654321", ExternalData("Lanravel Client Id"));
    }

    [Fact]
    public void PaymentScreenPutsTheBonusesOnTheOrderAndPayingReservesThem()
    {
        // Client 123456 holds 500; entering the payment screen puts a bonus payment of 100 on this
        // 200 order.
        var shown = fixture.Run("order", "add Суп 200", "scan 000000000123456", "payscreen");
        Assert.Contains("добавлена оплата «Биржа бонусов» на сумму 100", shown);
        var order = fixture.Host.Current;
        Assert.Equal(100, order.Payments.Single(p => p.Type.Name == "Биржа бонусов").Sum);

        // 150 exceeds the 100 available and is refused; 60 fits and is reserved on the Exchange
        // under the order's id.
        Assert.Contains("[refused] Доступная сумма ОЕМ 100", fixture.Run("bonus 150", "pay"));
        fixture.Run("bonus 60", "pay");
        Assert.Equal(60, fixture.Exchange.Transactions[order.Id].Reserved);
    }

    [Fact]
    public void PayingIsRefusedWithoutTheCalculationOrWhenTheBalanceNoLongerCoversIt()
    {
        // Returning to the order screen drops the calculation, so paying is refused and no
        // transaction is opened.
        Assert.Contains("[refused] При переходе к экрану оплаты был пропущен запрос PreAuthorization",
            fixture.Run("order", "add Суп 200", "scan 000000000123456", "payscreen", "orderscreen", "pay"));
        Assert.False(fixture.Exchange.Transactions.ContainsKey(fixture.Host.Current.Id));

        fixture.Exchange.Clients[111111] = new BonusExchangeServer.Client { Id = 111111, Balance = 50 };
        fixture.Run("order", "add Суп 200", "scan 000000000111111", "payscreen");
        // The balance falls after the calculation; paying checks again and refuses 50 against the
        // 10 left.
        fixture.Exchange.Clients[111111].Balance = 10;
        Assert.Contains("[refused] Доступная сумма ОЕМ 10 рублей меньше указанной 50 рублей", fixture.Run("pay"));
    }

    [Fact]
    public void PayingIsRefusedWithoutAConnection()
    {
        fixture.Run("order", "add Суп 200", "scan 000000000123456", "payscreen");
        // The server is started again in finally so later tests can reach the Exchange.
        fixture.StopServer();
        try
        {
            Assert.Contains("[refused] Ошибка соединения с биржей бонусов LANRAVEL", fixture.Run("pay"));
        }
        finally
        {
            fixture.StartServer();
        }
    }

    [Fact]
    public async Task WorkerConfirmsClosedOrdersAndRefundsStornedOnes()
    {
        // Client 654321 starts at 20: this order spends bonuses, the next one, with bonus 0, only
        // accrues.
        fixture.Run("order", "add Рыба 400", "scan 000000000654321", "payscreen", "pay", "close");
        var paid = fixture.Host.Current;
        fixture.Run("order", "add Хлеб 100", "scan 000000000654321", "payscreen", "bonus 0", "pay", "close");
        var accumulated = fixture.Host.Current;
        var client = fixture.Exchange.Clients[654321];
        var before = client.Balance;

        // Confirmation happens in the plug-in's worker after closing, so both transactions are
        // polled.
        await Until(() => fixture.Exchange.Transactions.TryGetValue(accumulated.Id, out var t) && t.Confirmed && fixture.Exchange.Transactions[paid.Id].Confirmed);
        // Once both are confirmed, the balance has moved from before by -20 +19 +5, and the
        // accruing order carries the confirmed mark.
        Assert.Equal(before - 20 + 19 + 5, client.Balance);
        Assert.Equal("True", accumulated.ExternalData["lanravel-confirmed"]);

        // Storno refunds the current, accruing order; its transaction is then removed and its 5
        // leaves the balance.
        fixture.Run("storno");
        Assert.Equal(OrderStatus.Refunded, accumulated.Status);
        await Until(() => !fixture.Exchange.Transactions.ContainsKey(accumulated.Id));
        Assert.Equal(before - 20 + 19, client.Balance);
    }

    [Fact]
    public void ReturnedPaymentGivesTheBonusesBack()
    {
        fixture.Run("order", "add Торт 300", "scan 000000000123456", "payscreen", "pay", "close");
        Assert.True(fixture.Exchange.Transactions.ContainsKey(fixture.Host.Current.Id));
        // Returning the payment removes the transaction before Run returns, with no worker wait.
        fixture.Run("return");
        Assert.False(fixture.Exchange.Transactions.ContainsKey(fixture.Host.Current.Id));
    }

    [Fact]
    public void BackOnTheOrderScreenTheCalculationIsDroppedAndRemovedBonusesAreLogged()
    {
        // Entering the payment screen stores the calculation response on the order; the order
        // screen empties it.
        fixture.Run("order", "add Сок 80", "scan 000000000123456", "payscreen");
        Assert.NotEmpty(ExternalData("Lanravel PreAuth Response"));
        fixture.Run("orderscreen");
        Assert.Empty(ExternalData("Lanravel PreAuth Response"));
        // Closing with bonus 0 after a calculation is recorded as removed bonuses in lanravel.log
        // in the config folder.
        fixture.Run("payscreen", "bonus 0", "close");
        Assert.Contains($"были удалены бонусы LANRAVEL", File.ReadAllText(Path.Combine(fixture.ConfigFolder, "lanravel.log")));
    }
}
