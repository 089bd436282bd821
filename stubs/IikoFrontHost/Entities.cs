// Part of the iikoFront host stand-in: the host's data, kept in memory.
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Screens;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.OperationContexts;
using Resto.Front.Api;

namespace IikoFrontHost;

public sealed record Named(Guid Id, string Name) : ITerminal, ITerminalsGroup, IUser, IPaymentType, IPointOfSale, ICredentials;

public sealed record Restaurant(string Name, string CompanyName, string Address, int? CrmId, string TaxId, string IikoUid, string DepartmentCode, Guid DepartmentId, string LegalAddress, string LegalName, string RegistrationNumber) : IRestaurant;

public sealed record Product(string Name, string Number, string MeasuringUnitName = "шт.") : IProduct, IProductScale
{
    public Guid Id { get; } = Guid.NewGuid();
    public IProductScale Scale => this;
    string IProductScale.Name => MeasuringUnitName;
}

public sealed record Modifier(IProduct Product, decimal Amount, decimal ResultSum) : IOrderModifierItem
{
    public Guid Id { get; } = Guid.NewGuid();
}

public sealed record ProductItem(IProduct Product, decimal Amount, decimal ResultSum, List<Modifier> Modifiers) : IOrderProductItem
{
    public Guid Id { get; } = Guid.NewGuid();
    public IReadOnlyList<IOrderModifierItem> AssignedModifiers => Modifiers;
}

public sealed record Component(IProduct Product, decimal ResultSum, List<Modifier> Parts) : IOrderCompoundItemComponent
{
    public IReadOnlyList<IOrderModifierItem> Modifiers => Parts;
}

public sealed record CompoundItem(Component PrimaryComponent, Component SecondaryComponent, List<Modifier> Common) : IOrderCompoundItem
{
    public Guid Id { get; } = Guid.NewGuid();
    public decimal Amount => 1;
    IOrderCompoundItemComponent IOrderCompoundItem.PrimaryComponent => PrimaryComponent;
    IOrderCompoundItemComponent IOrderCompoundItem.SecondaryComponent => SecondaryComponent;
    public IReadOnlyList<IOrderModifierItem> CommonModifiers => Common;
}

public sealed record ServiceItem(IProduct Service, decimal ResultSum) : IOrderServiceItem
{
    public Guid Id { get; } = Guid.NewGuid();
}

public sealed record Payment(IPaymentType Type, decimal Sum, string CustomData) : IPaymentItem
{
    public Guid Id { get; } = Guid.NewGuid();
}

public sealed class Order : IOrder
{
    public Guid Id { get; } = Guid.NewGuid();
    public int Number { get; init; }
    public OrderStatus Status { get; set; }
    public Guid LastChangedTerminalId { get; set; }
    public DateTime? CloseTime { get; set; }
    public List<Payment> PaymentList { get; } = new();
    public List<IOrderRootItem> ItemList { get; } = new();
    public Dictionary<string, string> ExternalData { get; } = new();
    public IReadOnlyList<IPaymentItem> Payments => PaymentList.ToList();
    public IReadOnlyList<IOrderRootItem> Items => ItemList;
    public decimal Total => ItemList.Sum(item => item switch
    {
        ProductItem p => p.ResultSum + p.Modifiers.Sum(m => m.ResultSum),
        CompoundItem c => c.PrimaryComponent.ResultSum + (c.SecondaryComponent?.ResultSum ?? 0) + c.Common.Sum(m => m.ResultSum),
        ServiceItem s => s.ResultSum,
        _ => 0,
    });
}

public sealed record OrderEditScreen(IOrder Order) : IOrderEditScreen;

public sealed record PaymentScreen(IOrder Order) : IScreenWithOrder;

public sealed class NavigatingContext : INavigatingToPaymentScreenOperationContext;

public sealed record PaymentDataContext(string CustomData) : IPaymentDataContext
{
    public string GetCustomData() => CustomData;
}

public sealed class Printer : IReceiptPrinter;
