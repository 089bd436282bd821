// Stand-in for the iikoFront plug-in API (Resto.Front.Api, V8 shapes): the data the LANRAVEL plug-in reads.
using System;
using System.Collections.Generic;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public interface IUser : IEntity
    {
        string Name { get; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public interface ITerminal : IEntity
    {
        string Name { get; }
    }

    public interface ITerminalsGroup : IEntity
    {
        string Name { get; }
    }

    public interface IRestaurant
    {
        string Name { get; }
        string CompanyName { get; }
        string Address { get; }
        int? CrmId { get; }
        string TaxId { get; }
        string IikoUid { get; }
        string DepartmentCode { get; }
        Guid DepartmentId { get; }
        string LegalAddress { get; }
        string LegalName { get; }
        string RegistrationNumber { get; }
    }

    public interface IPointOfSale : IEntity
    {
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProductScale
    {
        string Name { get; }
    }

    public interface IProduct : IEntity
    {
        string Name { get; }
        string MeasuringUnitName { get; }
        string Number { get; }
        IProductScale Scale { get; }
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public interface IPaymentType : IEntity
    {
        string Name { get; }
    }

    public interface IPaymentItem : IEntity
    {
        IPaymentType Type { get; }
        decimal Sum { get; }
    }

    public interface IPaymentItemAdditionalData
    {
    }

    public sealed class ExternalPaymentItemAdditionalData : IPaymentItemAdditionalData
    {
        public string CustomData { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Bill,
        Closed,
        Deleted,
        Refunded,
    }

    public interface IOrder : IEntity, Editors.Stubs.IOrderStub
    {
        new Guid Id { get; }
        int Number { get; }
        OrderStatus Status { get; }
        Guid LastChangedTerminalId { get; }
        DateTime? CloseTime { get; }
        IReadOnlyList<IPaymentItem> Payments { get; }
        IReadOnlyList<IOrderRootItem> Items { get; }
    }

    public interface IOrderRootItem : IEntity
    {
    }

    public interface IOrderModifierItem : IEntity
    {
        IProduct Product { get; }
        decimal Amount { get; }
        decimal ResultSum { get; }
    }

    public interface IOrderCookingItem : IOrderRootItem
    {
        decimal Amount { get; }
    }

    public interface IOrderProductItem : IOrderCookingItem
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> AssignedModifiers { get; }
    }

    public interface IOrderCompoundItemComponent
    {
        IProduct Product { get; }
        decimal ResultSum { get; }
        IReadOnlyList<IOrderModifierItem> Modifiers { get; }
    }

    public interface IOrderCompoundItem : IOrderCookingItem
    {
        IOrderCompoundItemComponent PrimaryComponent { get; }
        IOrderCompoundItemComponent SecondaryComponent { get; }
        IReadOnlyList<IOrderModifierItem> CommonModifiers { get; }
    }

    public interface IOrderServiceItem : IOrderRootItem
    {
        IProduct Service { get; }
        decimal ResultSum { get; }
    }
}

namespace Resto.Front.Api.Data.Screens
{
    public interface IScreen
    {
    }

    public interface IScreenWithOrder : IScreen
    {
        IOrder Order { get; }
    }

    public interface IOrderEditScreen : IScreenWithOrder
    {
    }
}
