/*
 * Tests the plug-in's services directly: an ExternalDataService and a LanravelConfigurationService
 * over one CachingService, with a Host keeping the orders. xUnit builds a new instance per test,
 * so each test gets its own Host, open order and temporary config folder. The processing host is a
 * loopback port nothing answers on, so network calls fail unless a test passes RecordingClient.
 * RecordingClient records the pre-authorization body and echoes its items. Loyalty assembles a
 * LoyaltyService from these parts, with an optional hook that receives the request body.
 */
using System.Reflection;
using IikoFrontHost;
using LazyCache;
using Lanravel.Client.Clients;
using Lanravel.Client.Interfaces;
using Lanravel.Client.Models;
using Lanravel.Core.Extensions;
using Lanravel.Core.Services;
using Plugin.Sdk.Models;
using Plugin.Sdk.Services;
using Resto.Front.Api;
using Resto.Front.Api.Exceptions;
using RestSharp;
using Serilog;
using Xunit;

namespace Lanravel.Plugin.Tests;

// The rules the plug-in's jobs rest on, through its own classes; the host stand-in keeps the orders.
public class RulesTests
{
    /// <summary>
    /// A temporary path as config folder and null reader and writer: dialogs read nothing and
    /// printing is discarded.
    /// </summary>
    private readonly Host host = new(Path.GetTempPath(), TextReader.Null, TextWriter.Null);
    private readonly ExternalDataService externalData;
    private readonly LanravelConfigurationService configuration;
    private readonly string configDirectory = Directory.CreateTempSubdirectory().FullName;

    public RulesTests()
    {
        var cache = new CachingService();
        externalData = new ExternalDataService(host, host.GetDefaultCredentials(), cache);
        configuration = new LanravelConfigurationService(new GeneralTerminalInfo { ConfigsDirectoryPath = configDirectory }, cache, null);
        // Edits to the object Get returns show up in later Get calls of the same test.
        configuration.Get().PluginEnabled = true;
        configuration.Get().ProcessingHost = "http://127.0.0.1:9";
        host.Run("order");
    }

    private LoyaltyService Loyalty(ILanravelClient client, Func<PreAuthorizationBody, PreAuthorizationBody> changeItems = null)
        => new(externalData, new PaymentService(host, host.GetDefaultCredentials(), Log.Logger), host.GetDefaultCredentials(), null, client, Log.Logger, configuration, changeItems);

    [Fact]
    public void ClientIdIsReadFromNinePrefixZerosAndSixDigits()
    {
        var loyalty = Loyalty(null);
        // A scan is 9 zeros then 6 digits, 15 characters; a non-zero prefix, a 16th character or a
        // non-digit gives null.
        Assert.Equal(123456, loyalty.GetLanravelClientIdFromScan("000000000123456"));
        Assert.Null(loyalty.GetLanravelClientIdFromScan("100000000123456"));
        Assert.Null(loyalty.GetLanravelClientIdFromScan("0000000001234567"));
        Assert.Null(loyalty.GetLanravelClientIdFromScan("00000000012345x"));
    }

    [Fact]
    public void OrderItemsAreSentAsProductsComponentsServicesAndPaidModifiers()
    {
        // Two at 100 with modifiers of 30 and 0, a compound of 300 with a 60 component, and a
        // service of 50.
        foreach (var command in new[] { "add Кофе 100 2", "modifier Сироп 30", "modifier Лёд 0", "compound Пицца 300 Сыр 60", "service Доставка 50" })
            host.Run(command);
        host.Current.ExternalData["Lanravel Client Id"] = "123456";
        PreAuthorizationBody sent = null;

        // The hook returns the body it captures, so the request goes on unchanged and fails on the
        // closed port.
        var bonuses = Loyalty(new LanravelClient(configuration.Get), body => sent = body).GetBonusCount(host.Current);

        Assert.Equal(0, bonuses); // nothing answers on the closed port
        // The zero-price modifier is left out, and the five remaining lines get consecutive
        // indices.
        Assert.Equal(new[] { "Кофе", "Сироп", "Пицца", "Сыр", "Доставка" }, sent.Items.Select(i => i.Name));
        Assert.Equal(new[] { 0, 1, 2, 3, 4 }, sent.Items.Select(i => i.Index));
        Assert.Equal(new[] { 100m, 30m, 300m, 60m, 50m }, sent.Items.Select(i => i.Price));
        Assert.Equal(2, sent.Items[0].Quantity);
        // 640 = 100 × 2 + 30 + 300 + 60 + 50, so the modifier counts once, not per unit of its
        // item.
        Assert.Equal(640, sent.Total);
        // The QR number comes from the client id in the order's external data.
        Assert.Equal(123456, sent.CardInfo.QrNumber);
    }

    [Fact]
    public void SmallerBonusPaymentIsTakenOffTheLastItemsFirst()
    {
        var client = new RecordingClient();
        host.Current.ExternalData["Lanravel Client Id"] = "123456";
        // A calculation offering 150: 50 on the first line and 100 on the second, whose two units
        // fell from 100 to 50.
        host.Current.SetPreAuthorizationInfo(new PreAuthorizationResponse
        {
            Total = 150, BonusTotal = 150, BonusSum = 150,
            Items = new List<OrderItem>
            {
                new() { Index = 0, Quantity = 1, Price = 50, Amount = 50, Bonus = 50, OldPrice = 100, Discount = new() { Type = "None" } },
                new() { Index = 1, Quantity = 2, Price = 50, Amount = 100, Bonus = 100, OldPrice = 100, Discount = new() { Type = "None" } },
            },
        }, externalData);
        host.Run("bonus 90");

        // Paying 90 is 60 short of 150, and the whole cut comes off the last line, leaving bonuses
        // 50 and 40.
        Loyalty(client).PayAction(90, host.Current);

        Assert.Equal(90, client.PreAuthorized.BonusTotal);
        Assert.Equal(new decimal?[] { 50, 40 }, client.PreAuthorized.Items.Select(i => i.Bonus));
        // 40 of bonus over 2 units is 20 off each, so the price is 100 - 20 = 80 and the total 50
        // + 2 × 80 = 210.
        Assert.Equal(80, client.PreAuthorized.Items[1].Price);
        Assert.Equal(210, client.PreAuthorized.Total);

        host.Run("bonus 200");
        // 200 is more than the 150 calculated, so PayAction throws with a message naming the 200.
        var refusal = Assert.Throws<PaymentActionFailedException>(() => Loyalty(client).PayAction(200, host.Current));
        Assert.Contains("меньше указанной 200", refusal.Message);
    }

    [Fact]
    public void BonusPaymentRefusedByTheHostIsNotReportedAsAdded()
    {
        // A proxy over IOperationService that forwards every call to the Host except
        // SubmitChanges.
        var operations = DispatchProxy.Create<IOperationService, RefusingSubmit>();
        ((RefusingSubmit)(object)operations).Host = host;

        // 0 means no bonus payment counts as added when the edit is refused.
        Assert.Equal(0, new PaymentService(operations, host.GetDefaultCredentials(), Log.Logger).UpdateBonusPayment(host.Current, 100, operations));
    }

    // The host's operations, with every edit session refused as iikoFront refuses one it can't apply.
    public class RefusingSubmit : DispatchProxy
    {
        /// <summary>
        /// Set right after DispatchProxy.Create, before any call is forwarded.
        /// </summary>
        public Host Host { get; set; }

        /// <summary>
        /// Forwarded calls invoke the interface method on the Host, which must implement
        /// IOperationService.
        /// </summary>
        protected override object Invoke(MethodInfo method, object[] args)
            => method.Name == nameof(IOperationService.SubmitChanges) ? throw new InvalidOperationException("the order can't be changed") : method.Invoke(Host, args);
    }

    [Fact]
    public void ConfigurationIsSavedAsXmlAndLoadedBack()
    {
        var config = configuration.Get();
        config.ApiKey = "secret-key";
        config.TerminalGroupId = host.TerminalsGroup.Id;
        configuration.Save(config);

        // A new service with a fresh cache, so the values come from the saved XML file.
        var loaded = new LanravelConfigurationService(new GeneralTerminalInfo { ConfigsDirectoryPath = configDirectory }, new CachingService(), null).Load();

        Assert.Equal("secret-key", loaded.ApiKey);
        Assert.Equal(host.TerminalsGroup.Id, loaded.TerminalGroupId);
        Assert.True(loaded.PluginEnabled);
        // For logging, the api key is cut to its first four characters plus "..."; KeyId is kept,
        // and a null SecretKey stays null.
        Assert.Equal("secr...", loaded.ToLogAcceptableConfig().ApiKey);
        Assert.Equal("abc", new LanravelConfig { KeyId = "abc" }.ToLogAcceptableConfig().KeyId);
        Assert.Null(new LanravelConfig().ToLogAcceptableConfig().SecretKey);
    }

    [Fact]
    public void OrderExternalDataRoundTrips()
    {
        var order = host.Current;
        // A fresh order has no client id.
        Assert.Null(order.GetLanravelClientId(externalData));
        order.SetLanravelClientId(654321, externalData);
        order.SetPreAuthorizationInfo(new PreAuthorizationResponse { BonusSum = 12.5m, Items = new() }, externalData);
        order.MarkAsRefundRequested(externalData);

        Assert.Equal(654321, order.GetLanravelClientId(externalData));
        Assert.Equal(12.5m, order.GetPreAuthorizationInfo(externalData).BonusSum);
        Assert.True(order.IsRefundRequested(externalData));
        order.MarkAsRefunded(externalData);
        // MarkAsRefunded clears the refund-requested mark; setting null pre-authorization info
        // removes the stored info.
        Assert.False(order.IsRefundRequested(externalData));
        order.SetPreAuthorizationInfo(null, externalData);
        Assert.Null(order.GetPreAuthorizationInfo(externalData));
    }

    /// <summary>
    /// Answers only PreAuthorization, recording the body and echoing its items with BonusTotal, 0
    /// when null; any other call throws NotSupportedException, so a test fails if PayAction uses
    /// it.
    /// </summary>
    private sealed class RecordingClient : ILanravelClient
    {
        public PreAuthorizationBody PreAuthorized { get; private set; }

        /// <summary>
        /// Builds a completed 200 OK response carrying data.
        /// </summary>
        private static RestResponse<T> Ok<T>(T data) => new(new RestRequest()) { StatusCode = System.Net.HttpStatusCode.OK, IsSuccessStatusCode = true, ResponseStatus = ResponseStatus.Completed, Data = data };

        public RestResponse<PreAuthorizationResponse> PreAuthorization(PreAuthorizationBody body)
        {
            PreAuthorized = body;
            return Ok(new PreAuthorizationResponse { BonusTotal = body.BonusTotal ?? 0, Items = body.Items });
        }

        public RestResponse<RegisterResponse> Register(string terminalGroupId) => throw new NotSupportedException();
        public RestResponse<RegisterResponse> Register(string terminalGroupId, LanravelConfig config) => throw new NotSupportedException();
        public RestResponse<IsClientResponse> IsClient(int lanravelClientId) => throw new NotSupportedException();
        public RestResponse<PreAuthorizationResponse> Calculation(PreAuthorizationBody body) => throw new NotSupportedException();
        public RestResponse<ConfirmationResponse> Confirmation(ConfirmationBody body) => throw new NotSupportedException();
        public RestResponse<PreAuthorizationResponse> Refund(PreAuthorizationBody body) => throw new NotSupportedException();
    }
}
