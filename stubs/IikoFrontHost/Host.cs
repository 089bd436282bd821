// Stand-in for the iikoFront POS host (a host program that can't be had here): it does iikoFront's part for a
// plug-in and no more. It sets PluginContext, creates the plug-in class, keeps the terminal, its group, the
// restaurant, the payment types, orders, payments and order external data in memory, raises the host's
// notifications from typed commands (Run), shows dialogs as text and reads their answers from its input.
using System.Globalization;
using System.Reflection;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api.UI;

namespace IikoFrontHost;

public sealed class Host : IOperationService, INotificationService, IViewManager, IPluginIntegrationService, IDisposable
{
    public const string BonusPaymentKey = "lanravel_bonus_key";
    private readonly TextReader input;
    private readonly TextWriter output;
    private readonly string configsDirectory;
    private readonly Dictionary<string, IPaymentProcessor> paymentSystems = new();
    private readonly Dictionary<string, Action<(IOrder, IOperationService, IViewManager)>> buttons = new();
    private readonly Notification<(string, IOrder, IOperationService, IViewManager), bool> barcodeScanned = new();
    private readonly Notification<(IOrder, IPointOfSale, IOperationService, IViewManager, INavigatingToPaymentScreenOperationContext), object> navigatingToPaymentScreen = new();
    private readonly Notification<(IOrder, IReadOnlyCollection<IPaymentItem>, IOperationService, IViewManager), object> beforeDoCheque = new();
    private readonly Notification<(IOrder, Guid, IUser), object> orderStorned = new();
    private readonly Notification<IScreen, object> screenChanged = new();
    private readonly Named cashier = new(Guid.NewGuid(), "Кассир");
    private readonly Named pointOfSale = new(Guid.NewGuid(), "Касса 1");
    private IFrontPlugin plugin;

    public Host(string configsDirectory, TextReader input, TextWriter output)
    {
        this.configsDirectory = configsDirectory;
        this.input = input;
        this.output = output;
    }

    public Named Terminal { get; } = new(new Guid("5d0f8a35-1c1e-4a53-9c71-0f5c7b9d2a11"), "Терминал 1");
    public Named TerminalsGroup { get; } = new(new Guid("7e3b2c90-4d6f-4f0e-8a1b-2c3d4e5f6a7b"), "Группа терминалов 1");
    public Restaurant Restaurant { get; } = new("Ресторан", "ООО Ресторан", "ул. Примерная, 1", 1001, "7700000000", "iiko-1", "D1", Guid.NewGuid(), "ул. Примерная, 1", "ООО Ресторан", "1027700000000");
    public Named Cash { get; } = new(Guid.NewGuid(), "Наличные");
    public Named Bonuses { get; } = new(Guid.NewGuid(), "Биржа бонусов");
    public List<Order> Orders { get; } = new();
    public Order Current { get; private set; }

    // Creates the plug-in's IFrontPlugin class, as iikoFront does when it loads the plug-in.
    public void Load(Assembly pluginAssembly)
    {
        PluginContext.Operations = this;
        PluginContext.Notifications = this;
        PluginContext.Integration = this;
        var type = pluginAssembly.GetTypes().Single(t => typeof(IFrontPlugin).IsAssignableFrom(t) && !t.IsAbstract);
        plugin = (IFrontPlugin)Activator.CreateInstance(type);
        output.WriteLine($"plug-in {type.FullName} started");
    }

    public void Dispose() => plugin?.Dispose();

    #region Commands

    private static decimal Number(string text) => decimal.Parse(text, CultureInfo.InvariantCulture);

    // One command a line: order | add NAME PRICE [QTY] | modifier NAME PRICE | compound NAME PRICE NAME PRICE |
    // service NAME PRICE | scan BARCODE | button CAPTION | payscreen | orderscreen | bonus SUM (0 removes) | pay | close |
    // storno | return | wait SECONDS | show | quit
    public bool Run(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0 || words[0].StartsWith('#'))
            return true;
        try
        {
            switch (words[0])
            {
                case "order":
                    Current = new Order { Number = Orders.Count + 1, LastChangedTerminalId = Terminal.Id };
                    Orders.Add(Current);
                    output.WriteLine($"order {Current.Number} opened");
                    screenChanged.Raise(new OrderEditScreen(Current));
                    break;
                case "add":
                    var quantity = words.Length > 3 ? Number(words[3]) : 1;
                    Current.ItemList.Add(new ProductItem(new Product(words[1], $"P{Current.ItemList.Count + 1}"), quantity, Number(words[2]) * quantity, new List<Modifier>()));
                    break;
                case "modifier":
                    ((ProductItem)Current.ItemList.Last()).Modifiers.Add(new Modifier(new Product(words[1], $"M{Current.ItemList.Count}"), 1, Number(words[2])));
                    break;
                case "compound":
                    Current.ItemList.Add(new CompoundItem(new Component(new Product(words[1], "C1"), Number(words[2]), new List<Modifier>()), new Component(new Product(words[3], "C2"), Number(words[4]), new List<Modifier>()), new List<Modifier>()));
                    break;
                case "service":
                    Current.ItemList.Add(new ServiceItem(new Product(words[1], "S1"), Number(words[2])));
                    break;
                case "scan":
                    output.WriteLine(barcodeScanned.Raise((words[1], Current, this, this)).Any(handled => handled) ? "barcode handled by the plug-in" : "barcode not handled");
                    break;
                case "button":
                    buttons[string.Join(' ', words[1..])]((Current, this, this));
                    break;
                case "payscreen":
                    navigatingToPaymentScreen.Raise((Current, pointOfSale, this, this, new NavigatingContext()));
                    screenChanged.Raise(new PaymentScreen(Current));
                    break;
                case "orderscreen":
                    screenChanged.Raise(new OrderEditScreen(Current));
                    break;
                case "bonus":
                    Current.PaymentList.RemoveAll(p => p.Type.Id == Bonuses.Id);
                    if (Number(words[1]) > 0)
                        Current.PaymentList.Add(new Payment(Bonuses, Number(words[1]), Guid.NewGuid().ToString()));
                    break;
                case "pay":
                    Pay();
                    break;
                case "close":
                    beforeDoCheque.Raise((Current, Current.Payments, this, this));
                    Current.Status = OrderStatus.Closed;
                    Current.CloseTime = DateTime.Now;
                    output.WriteLine($"order {Current.Number} closed");
                    break;
                case "storno":
                    orderStorned.Raise((Current, Guid.NewGuid(), cashier));
                    Current.Status = OrderStatus.Refunded;
                    output.WriteLine($"order {Current.Number} storned");
                    break;
                case "return":
                    foreach (var payment in Current.PaymentList.Where(p => p.Type.Id == Bonuses.Id))
                        paymentSystems[BonusPaymentKey].ReturnPayment(payment.Sum, Current.Id, Bonuses.Id, Guid.NewGuid(), pointOfSale, cashier, new Printer(), this, new PaymentDataContext(payment.CustomData));
                    output.WriteLine($"payments of order {Current.Number} returned");
                    break;
                case "wait":
                    Thread.Sleep(TimeSpan.FromSeconds((double)Number(words[1])));
                    break;
                case "show":
                    Show();
                    break;
                case "quit":
                    return false;
                default:
                    output.WriteLine($"unknown command {words[0]}");
                    break;
            }
        }
        catch (PaymentActionFailedException e)
        {
            output.WriteLine($"[refused] {e.Message}");
        }
        return true;
    }

    // Bonus payments go through the registered payment processor; cash pays the rest.
    private void Pay()
    {
        foreach (var payment in Current.PaymentList.Where(p => p.Type.Id == Bonuses.Id).ToList())
            paymentSystems[BonusPaymentKey].Pay(payment.Sum, Current, payment, Guid.NewGuid(), pointOfSale, cashier, this, new Printer(), this, new PaymentDataContext(payment.CustomData));
        var rest = Current.Total - Current.PaymentList.Sum(p => p.Sum);
        if (rest > 0)
            Current.PaymentList.Add(new Payment(Cash, rest, null));
        output.WriteLine($"order {Current.Number} paid: {string.Join(", ", Current.PaymentList.Select(p => $"{p.Type.Name} {p.Sum}"))}");
    }

    private void Show()
    {
        foreach (var order in Orders)
        {
            output.WriteLine($"order {order.Number} {order.Status} total {order.Total}; payments: {string.Join(", ", order.PaymentList.Select(p => $"{p.Type.Name} {p.Sum}"))}");
            foreach (var (key, value) in order.ExternalData)
                output.WriteLine($"  {key} = {value}");
        }
    }

    #endregion

    #region IOperationService

    public IDisposable RegisterPaymentSystem(IPaymentProcessor paymentProcessor, bool canProcessPaymentReturnWithoutOrder = false)
    {
        paymentSystems[paymentProcessor.PaymentSystemKey] = paymentProcessor;
        output.WriteLine($"payment system {paymentProcessor.PaymentSystemName} registered");
        return new Unsubscriber(() => paymentSystems.Remove(paymentProcessor.PaymentSystemKey));
    }

    public ICredentials GetDefaultCredentials() => cashier;
    public ITerminal GetHostTerminal() => Terminal;
    public ITerminalsGroup GetHostTerminalsGroup() => TerminalsGroup;
    public IRestaurant GetHostRestaurant() => Restaurant;

    public IDisposable AddButtonToOrderEditScreen(string caption, Action<(IOrder order, IOperationService os, IViewManager vm)> callback, string iconGeometry = null)
    {
        buttons[caption] = tuple => callback(tuple);
        output.WriteLine($"button \"{caption}\" added to the order screen");
        return new Unsubscriber(() => buttons.Remove(caption));
    }

    public IReadOnlyList<IPaymentType> GetPaymentTypes() => new[] { Cash, Bonuses };
    public string GetPaymentSystemKey(IPaymentType paymentType) => paymentType.Id == Bonuses.Id ? BonusPaymentKey : null;
    public IOrder GetOrderById(Guid orderId) => TryGetOrderById(orderId) ?? throw new KeyNotFoundException($"order {orderId}");
    public IOrder TryGetOrderById(Guid orderId) => Orders.FirstOrDefault(o => o.Id == orderId);
    public IReadOnlyList<IOrder> GetOrders(bool includeDeleted = false, bool excludeDeliveryOrders = false)
        => Orders.Where(o => includeDeleted || o.Status != OrderStatus.Deleted).ToList();
    public string TryGetOrderExternalDataByKey(IOrder order, string key) => ((Order)order).ExternalData.GetValueOrDefault(key);
    public IEditSession CreateEditSession() => new EditSession(this);

    public void SubmitChanges(IEditSession editSession, ICredentials credentials)
    {
        foreach (var change in ((EditSession)editSession).Changes)
            change();
    }

    public void AddWarningMessage(string message, string sender, TimeSpan? timeout = null) => output.WriteLine($"[warning] {message}");
    public void AddNotificationMessage(string message, string sender, TimeSpan? timeout = null) => output.WriteLine($"[notification] {message}");

    public bool TryExecuteUiOperation(Action<IViewManager> uiOperation)
    {
        uiOperation(this);
        return true;
    }

    private sealed class EditSession(Host host) : IEditSession
    {
        public List<Action> Changes { get; } = new();

        public INewPaymentItemStub AddPaymentItem(decimal paymentSum, Resto.Front.Api.Data.Payments.IPaymentItemAdditionalData additionalData, IPaymentType paymentType, IOrderStub order, IOrderGuestItemStub guest = null)
        {
            Changes.Add(() => Find(order).PaymentList.Add(new Payment(paymentType, paymentSum, (additionalData as ExternalPaymentItemAdditionalData)?.CustomData)));
            // This stub returns null, where iikoFront returns a stub of the new payment item. The
            // payment itself is added only when SubmitChanges runs the queued change.
            return null;
        }

        public void DeletePaymentItem(IPaymentItem paymentItem, IOrderStub order)
            => Changes.Add(() => Find(order).PaymentList.RemoveAll(p => p.Id == paymentItem.Id));

        public void AddOrderExternalData(string key, string value, bool isPublic, IOrderStub order)
            => Changes.Add(() => Find(order).ExternalData[key] = value);

        private Order Find(IOrderStub order) => (Order)host.GetOrderById(order.Id);
    }

    #endregion

    #region INotificationService

    public INotification<(string barcode, IOrder order, IOperationService os, IViewManager vm), bool> OrderEditBarcodeScanned => barcodeScanned;
    public INotification<(IOrder order, IPointOfSale pos, IOperationService os, IViewManager vm, INavigatingToPaymentScreenOperationContext context)> NavigatingToPaymentScreen => navigatingToPaymentScreen;
    public INotification<(IOrder order, IReadOnlyCollection<IPaymentItem> paymentItems, IOperationService os, IViewManager vm)> BeforeDoCheque => beforeDoCheque;
    public INotification<(IOrder order, Guid newOrderId, IUser user)> OrderStorned => orderStorned;
    public IObservable<IScreen> ScreenChanged => screenChanged;

    private sealed class Unsubscriber(Action unsubscribe) : IDisposable
    {
        public void Dispose() => unsubscribe();
    }

    private sealed class Notification<T, TResult> : INotification<T>, INotification<T, TResult>, IObservable<T>
    {
        private readonly List<Func<T, TResult>> handlers = new();

        public IDisposable Subscribe(Action<T> handler) => Subscribe(value => { handler(value); return default(TResult); });

        public IDisposable Subscribe(Func<T, TResult> handler)
        {
            handlers.Add(handler);
            return new Unsubscriber(() => handlers.Remove(handler));
        }

        public IDisposable Subscribe(IObserver<T> observer) => Subscribe(observer.OnNext);

        public List<TResult> Raise(T value) => handlers.ToList().Select(handler => handler(value)).ToList();
    }

    #endregion

    #region IViewManager, IPluginIntegrationService

    public void ShowOkPopup(string title, string message) => output.WriteLine($"[popup] {title}: {message}");

    public string ShowKeyboard(string caption)
    {
        output.WriteLine($"[input] {caption}");
        var answer = input.ReadLine();
        output.WriteLine($"> {answer}");
        return answer;
    }

    public string GetApplicationVersion() => "8.0 (stand-in)";
    public string GetConfigsDirectoryPath() => configsDirectory;

    #endregion
}
