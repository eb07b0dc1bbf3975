// Stand-in for the terminal's plugin API (Resto.Front.Api): the entities that the terminal holds,
// loaded from its JSON data file (see TerminalData) or made by its operations.
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Resto.Front.Api.Attributes.JetBrains;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;

namespace Resto.Front.Api.Data.Common
{
    public interface IEntity
    {
        Guid Id { get; }
    }

    /// <summary>
    /// An entity with a name; the data file may leave its id out.
    /// </summary>
    public class Entity : IEntity
    {
        public Guid Id { get; set; } = Guid.NewGuid();
        public string Name { get; set; }
    }
}

namespace Resto.Front.Api.Data.Security
{
    public interface ICredentials
    {
    }

    public sealed class User : Entity
    {
        public string Pin { get; set; }
    }

    internal sealed class Credentials : ICredentials
    {
        internal Credentials(User user) => User = user;

        internal User User { get; }
    }
}

namespace Resto.Front.Api.Data.Assortment
{
    public interface IProduct : IEntity
    {
        string Name { get; }
        decimal Price { get; }
        string FastCode { get; }
    }

    public sealed class Product : Entity, IProduct
    {
        public decimal Price { get; set; }
        public string FastCode { get; set; }
        public string CashRegister { get; set; }
    }
}

namespace Resto.Front.Api.Data.Organization
{
    public sealed class TerminalsGroup : Entity
    {
        /// <summary>
        /// Names of the restaurant sections that the group serves.
        /// </summary>
        public List<string> Sections { get; set; } = new List<string>();
    }
}

namespace Resto.Front.Api.Data.Organization.Sections
{
    public sealed class RestaurantSection : Entity
    {
        public List<Table> Tables { get; set; } = new List<Table>();
    }

    public sealed class Table : Entity
    {
        public int Number { get; set; }

        [JsonIgnore]
        public RestaurantSection RestaurantSection { get; internal set; }
    }
}

namespace Resto.Front.Api.Data.Brd
{
    public interface IClient : IEntity
    {
        IReadOnlyList<Phone> Phones { get; }
    }

    public sealed class Client : Entity, IClient
    {
        public IReadOnlyList<Phone> Phones { get; set; } = new List<Phone>();
    }

    public sealed class Phone
    {
        public string Value { get; set; }
        public bool IsMain { get; set; }
    }

    public sealed class Street : Entity
    {
        public bool IsActive { get; set; }
    }

    public sealed class AddressDto
    {
        public Guid StreetId { get; set; }
        public string House { get; set; }
        public string Floor { get; set; }
        public string Flat { get; set; }
        public string Building { get; set; }
        public string Entrance { get; set; }
    }

    public sealed class DeliveryCancelCause : Entity
    {
    }
}

namespace Resto.Front.Api.Data.Payments
{
    public enum PaymentTypeKind
    {
        Cash,
        Card
    }

    public sealed class PaymentType : Entity
    {
        public PaymentTypeKind Kind { get; set; }
    }

    public sealed class PaymentItem : Entity
    {
        public decimal Sum { get; set; }
        public PaymentType PaymentType { get; set; }
    }
}

namespace Resto.Front.Api.Data.Kitchen
{
    public interface IKitchenOrderModifierItem
    {
    }

    public enum KitchenOrderItemProcessingStatus
    {
        Idle,
        Processed
    }

    public sealed class KitchenOrder : Entity
    {
        public Guid BaseOrderId { get; set; }
        public IReadOnlyList<KitchenOrderItem> Items { get; set; }
    }

    public sealed class KitchenOrderItem : Entity
    {
        public IOrderCookingItem OrderItem { get; set; }
        public KitchenOrderItemProcessingStatus ProcessingStatus { get; set; }
    }
}

namespace Resto.Front.Api.Data.Orders
{
    public enum OrderStatus
    {
        New,
        Closed,
        Deleted
    }

    public enum DeliveryStatus
    {
        Unconfirmed,
        New,
        Waiting,
        OnWay,
        Delivered,
        Closed,
        Cancelled
    }

    public enum OrderServiceTypes
    {
        Common,
        DeliveryByCourier,
        DeliveryByClient
    }

    public enum CheckSplitRequiredResult
    {
        NotRequired,
        ShouldBeSplit
    }

    public sealed class SplitCheck
    {
        public CheckSplitRequiredResult CheckSplitRequiredResult { get; set; }
    }

    public sealed class OrderType : Entity
    {
        public OrderServiceTypes OrderServiceType { get; set; }
    }

    public sealed class RemovalType : Entity
    {
    }

    public sealed class WriteoffOptions
    {
        public RemovalType RemovalType { get; private set; }
        public string Comment { get; private set; }

        public static WriteoffOptions Auto(RemovalType removalType, string comment)
            => new WriteoffOptions { RemovalType = removalType, Comment = comment };
    }

    public sealed class OrderGuest : Entity
    {
    }

    public interface IOrderItem : IEntity
    {
    }

    public interface IOrderProductItem : IOrderItem
    {
        decimal Price { get; }
    }

    public interface IOrderCookingItem : IOrderItem
    {
    }

    public sealed class OrderProductItem : Entity, IOrderProductItem, IOrderCookingItem
    {
        public Product Product { get; set; }
        public decimal Amount { get; set; }
        public decimal Price { get; set; }
        public string Guest { get; set; }
    }

    public interface IOrder : IEntity
    {
        int Number { get; }
        OrderStatus Status { get; }
        DateTime OpenTime { get; }
        DateTime? CloseTime { get; }
        DateTime? PrintTime { get; }
        IReadOnlyList<IOrderItem> Items { get; }
        IReadOnlyList<PaymentItem> Payments { get; }
    }

    public interface IDeliveryOrder : IOrder
    {
        DeliveryStatus DeliveryStatus { get; }
        OrderType OrderType { get; }
    }

    /// <summary>
    /// One instance an order for its whole life; Items and Payments hand out copies.
    /// </summary>
    public class Order : Entity, IOrder
    {
        internal readonly List<IOrderItem> ItemList = new List<IOrderItem>();
        internal readonly List<PaymentItem> PaymentList = new List<PaymentItem>();

        public int Number { get; internal set; }
        public OrderStatus Status { get; internal set; }
        public DateTime OpenTime { get; internal set; }
        public DateTime? CloseTime { get; internal set; }
        public DateTime? PrintTime { get; internal set; }
        public IReadOnlyList<Table> Tables { get; internal set; } = new List<Table>();
        public string Waiter { get; internal set; }
        public IReadOnlyList<IOrderItem> Items => ItemList.ToArray();
        public IReadOnlyList<PaymentItem> Payments => PaymentList.ToArray();
    }

    public sealed class DeliveryOrder : Order, IDeliveryOrder
    {
        public DeliveryStatus DeliveryStatus { get; internal set; }
        public OrderType OrderType { get; internal set; }
        public Client Client { get; internal set; }
        public string Phone { get; internal set; }
        public AddressDto Address { get; internal set; }
        public string Comment { get; internal set; }
        public DateTime? ConfirmTime { get; internal set; }
        public DateTime ExpectedDeliverTime { get; internal set; }
        public DateTime? ActualDeliverTime { get; internal set; }
        public DateTime? DeliveryCloseTime { get; internal set; }
    }
}

namespace Resto.Front.Api.Data
{
    /// <summary>
    /// The root of the terminal's JSON data file.
    /// </summary>
    [UsedImplicitly]
    public sealed class TerminalData
    {
        public List<User> Users { get; set; } = new List<User>();
        public List<Product> Products { get; set; } = new List<Product>();
        public List<RestaurantSection> Sections { get; set; } = new List<RestaurantSection>();
        public TerminalsGroup HostTerminalsGroup { get; set; } = new TerminalsGroup();
        public List<Client> Clients { get; set; } = new List<Client>();
        public List<Street> Streets { get; set; } = new List<Street>();
        public List<PaymentType> PaymentTypes { get; set; } = new List<PaymentType>();
        public List<OrderType> OrderTypes { get; set; } = new List<OrderType>();
        public List<RemovalType> RemovalTypes { get; set; } = new List<RemovalType>();
        public List<DeliveryCancelCause> DeliveryCancelCauses { get; set; } = new List<DeliveryCancelCause>();
    }
}
