// Stand-in for the terminal's plugin API (Resto.Front.Api): the operation service and edit session,
// run by an in-memory terminal on the data of its JSON file.
using System;
using System.Collections.Generic;
using System.Linq;
using Resto.Front.Api.Data;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Exceptions;

namespace Resto.Front.Api.Data.Search
{
    public enum SearchType
    {
        ContainsAll
    }

    [Flags]
    public enum ClientFields
    {
        Name = 1,
        Phone = 2,
        All = Name | Phone
    }
}

namespace Resto.Front.Api.Editors.Stubs
{
    /// <summary>
    /// An order made in an edit session and not yet submitted.
    /// </summary>
    public interface IOrderStub
    {
    }
}

namespace Resto.Front.Api.Editors
{
    /// <summary>
    /// Collects changes; SubmitChanges applies them all together.
    /// </summary>
    public interface IEditSession
    {
        IOrderStub CreateOrder(IEnumerable<Table> tables, OrderType orderType, bool isBanquet, User waiter);
        IOrderStub CreateDeliveryOrder(Guid orderId, Guid deliveryId, string comment, DateTime createTime, string phone, AddressDto address, DateTime expectedDeliverTime, OrderType orderType, IClient client, User originator, TimeSpan? duration, bool isSelfService);
        OrderGuest AddOrderGuest(string name, IOrderStub order);
        void AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, OrderGuest guest);
        void SetDeliveryDelivered(IDeliveryOrder order);
        void ChangeDeliveryActualDeliverTime(DateTime time, IDeliveryOrder order);
        void SetDeliveryCloseTime(DateTime time, IDeliveryOrder order);
    }

    public sealed class SubmittedEntities
    {
        public IOrder Get(IOrderStub stub) => ((OrderStub)stub).Order;
    }

    internal sealed class OrderStub : IOrderStub
    {
        internal OrderStub(Order order) => Order = order;

        internal Order Order { get; }
    }

    internal sealed class EditSession : IEditSession
    {
        internal readonly List<Order> NewOrders = new List<Order>();
        internal readonly List<Action> Changes = new List<Action>();

        /// <summary>
        /// Unlike the terminal API, where a new order gets the order type and banquet flag it was
        /// created with, this stub ignores orderType and isBanquet and keeps only the tables and
        /// the waiter's name.
        /// </summary>
        public IOrderStub CreateOrder(IEnumerable<Table> tables, OrderType orderType, bool isBanquet, User waiter)
            => Add(new Order { Tables = tables.ToList(), Waiter = waiter?.Name });

        public IOrderStub CreateDeliveryOrder(Guid orderId, Guid deliveryId, string comment, DateTime createTime, string phone, AddressDto address, DateTime expectedDeliverTime, OrderType orderType, IClient client, User originator, TimeSpan? duration, bool isSelfService)
            => Add(new DeliveryOrder { Id = orderId, Comment = comment, Phone = phone, Address = address, ExpectedDeliverTime = expectedDeliverTime, OrderType = orderType, Client = (Client)client, Waiter = originator?.Name });

        /// <summary>
        /// This stub ignores order and attaches the guest to nothing, while the API's AddOrderGuest
        /// adds the guest to that order.
        /// </summary>
        public OrderGuest AddOrderGuest(string name, IOrderStub order) => new OrderGuest { Name = name };

        public void AddOrderProductItem(decimal amount, IProduct product, IOrderStub order, OrderGuest guest)
        {
            if (product == null)
                throw new ArgumentNullException(nameof(product));
            ((OrderStub)order).Order.ItemList.Add(new OrderProductItem { Name = product.Name, Product = (Product)product, Amount = amount, Price = product.Price, Guest = guest.Name });
        }

        public void SetDeliveryDelivered(IDeliveryOrder order)
            => Changes.Add(() => ((DeliveryOrder)order).DeliveryStatus = DeliveryStatus.Delivered);

        public void ChangeDeliveryActualDeliverTime(DateTime time, IDeliveryOrder order)
            => Changes.Add(() => ((DeliveryOrder)order).ActualDeliverTime = time);

        public void SetDeliveryCloseTime(DateTime time, IDeliveryOrder order)
            => Changes.Add(() =>
            {
                ((DeliveryOrder)order).DeliveryCloseTime = time;
                ((DeliveryOrder)order).DeliveryStatus = DeliveryStatus.Closed;
            });

        private IOrderStub Add(Order order)
        {
            NewOrders.Add(order);
            return new OrderStub(order);
        }
    }
}

namespace Resto.Front.Api.Extensions
{
    public static class OperationServiceExtensions
    {
        public static IReadOnlyList<Street> GetActiveStreets(this IOperationService operations)
            => operations.GetAllStreets().Where(street => street.IsActive).ToList();
    }
}

namespace Resto.Front.Api
{
    public interface IOperationService
    {
        ICredentials AuthenticateByPin(string pin);
        User GetCurrentUser();
        TerminalsGroup GetHostTerminalsGroup();
        IReadOnlyList<RestaurantSection> GetTerminalsGroupRestaurantSections(TerminalsGroup group);
        IReadOnlyList<Table> GetTables();
        IReadOnlyList<IProduct> GetActiveProducts();
        IReadOnlyList<IClient> SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields);
        IReadOnlyList<Street> GetAllStreets();
        IReadOnlyList<OrderType> GetOrderTypes();
        IReadOnlyList<PaymentType> GetPaymentTypes();
        IReadOnlyList<RemovalType> GetActiveRemovalTypes();
        IReadOnlyList<DeliveryCancelCause> GetDeliveryCancelCauses();
        IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed);
        IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeClosed);
        IOrder GetOrderById(Guid id);
        IDeliveryOrder GetDeliveryOrderById(Guid id);
        IReadOnlyList<KitchenOrder> GetKitchenOrders();
        IEditSession CreateEditSession();
        SubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials);
        void ChangeDeliveryConfirmTime(DateTime time, IDeliveryOrder order, ICredentials credentials);
        void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials);
        void ChangeKitchenOrderItemsProcessingStatus(KitchenOrder kitchenOrder, IEnumerable<KitchenOrderItem> items, IEnumerable<IKitchenOrderModifierItem> modifiers, KitchenOrderItemProcessingStatus status);
        void ChangeDeliveryExpectedDeliverTime(DateTime time, IDeliveryOrder order, ICredentials credentials);
        void SendDelivery(IDeliveryOrder order, ICredentials credentials);
        void CancelNewDelivery(IDeliveryOrder order, DeliveryCancelCause cause, string comment, ICredentials credentials);
        void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderItem> items, ICredentials credentials);
        SplitCheck NeedToSplitOrderBeforePayment(IOrder order);
        IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials);
        void AddPaymentItem(decimal sum, string comment, PaymentType paymentType, IOrder order, ICredentials credentials);
        void DeletePaymentItem(PaymentItem payment, IOrder order, ICredentials credentials);
        void PayOrder(IOrder order, bool printCheque, ICredentials credentials);
    }

    /// <summary>
    /// The in-memory terminal: its data, orders and kitchen orders, and the rules that change them.
    /// </summary>
    internal sealed class Terminal : IOperationService
    {
        private readonly TerminalData _data;
        private readonly List<Order> _orders = new List<Order>();
        private readonly List<KitchenOrder> _kitchenOrders = new List<KitchenOrder>();

        internal Terminal(TerminalData data)
        {
            _data = data;
            foreach (var section in data.Sections)
                section.Tables.ForEach(table => table.RestaurantSection = section);
        }

        public ICredentials AuthenticateByPin(string pin)
            => new Credentials(_data.Users.FirstOrDefault(user => user.Pin == pin) ?? throw new ConstraintViolationException("No user has this pin."));

        public User GetCurrentUser() => _data.Users.FirstOrDefault();

        public TerminalsGroup GetHostTerminalsGroup() => _data.HostTerminalsGroup;

        public IReadOnlyList<RestaurantSection> GetTerminalsGroupRestaurantSections(TerminalsGroup group)
            => _data.Sections.Where(section => group.Sections.Contains(section.Name)).ToList();

        public IReadOnlyList<Table> GetTables() => _data.Sections.SelectMany(section => section.Tables).ToList();

        public IReadOnlyList<IProduct> GetActiveProducts() => _data.Products.ToList();

        public IReadOnlyList<IClient> SearchClients(string text, ICredentials credentials, SearchType searchType, ClientFields fields)
        {
            Check(credentials);
            bool Contains(string value) => value != null && value.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0;
            return _data.Clients
                .Where(client => (fields.HasFlag(ClientFields.Name) && Contains(client.Name))
                                 || (fields.HasFlag(ClientFields.Phone) && client.Phones.Any(phone => Contains(phone.Value))))
                .ToList();
        }

        public IReadOnlyList<Street> GetAllStreets() => _data.Streets.ToList();

        public IReadOnlyList<OrderType> GetOrderTypes() => _data.OrderTypes.ToList();

        public IReadOnlyList<PaymentType> GetPaymentTypes() => _data.PaymentTypes.ToList();

        public IReadOnlyList<RemovalType> GetActiveRemovalTypes() => _data.RemovalTypes.ToList();

        public IReadOnlyList<DeliveryCancelCause> GetDeliveryCancelCauses() => _data.DeliveryCancelCauses.ToList();

        public IReadOnlyList<IOrder> GetOrders(bool includeDeleted, bool includeClosed)
            => _orders.Where(order => (includeDeleted || order.Status != OrderStatus.Deleted) && (includeClosed || order.Status != OrderStatus.Closed)).ToList();

        public IReadOnlyList<IDeliveryOrder> GetDeliveryOrders(bool includeClosed)
            => GetOrders(false, includeClosed).OfType<IDeliveryOrder>().ToList();

        public IOrder GetOrderById(Guid id) => _orders.First(order => order.Id == id);

        public IDeliveryOrder GetDeliveryOrderById(Guid id) => (IDeliveryOrder)GetOrderById(id);

        public IReadOnlyList<KitchenOrder> GetKitchenOrders() => _kitchenOrders.ToList();

        public IEditSession CreateEditSession() => new EditSession();

        public SubmittedEntities SubmitChanges(IEditSession editSession, ICredentials credentials)
        {
            Check(credentials);
            var session = (EditSession)editSession;
            session.NewOrders.ForEach(Open);
            session.Changes.ForEach(change => change());
            return new SubmittedEntities();
        }

        public void ChangeDeliveryConfirmTime(DateTime time, IDeliveryOrder order, ICredentials credentials)
        {
            var delivery = Delivery(order, credentials);
            delivery.ConfirmTime = time;
            if (delivery.DeliveryStatus == DeliveryStatus.Unconfirmed)
                delivery.DeliveryStatus = DeliveryStatus.New;
        }

        public void PrintOrderItems(IOrder order, IEnumerable<IOrderCookingItem> items, ICredentials credentials)
        {
            Find(order, credentials).PrintTime = DateTime.Now;
            _kitchenOrders.Add(new KitchenOrder { BaseOrderId = order.Id, Items = items.Select(item => new KitchenOrderItem { OrderItem = item }).ToList() });
        }

        public void ChangeKitchenOrderItemsProcessingStatus(KitchenOrder kitchenOrder, IEnumerable<KitchenOrderItem> items, IEnumerable<IKitchenOrderModifierItem> modifiers, KitchenOrderItemProcessingStatus status)
        {
            foreach (var item in items)
                item.ProcessingStatus = status;
            // A new delivery whose kitchen order is all cooked waits for its courier.
            if (GetOrderById(kitchenOrder.BaseOrderId) is DeliveryOrder delivery && delivery.DeliveryStatus == DeliveryStatus.New
                && kitchenOrder.Items.All(item => item.ProcessingStatus == KitchenOrderItemProcessingStatus.Processed))
                delivery.DeliveryStatus = DeliveryStatus.Waiting;
        }

        public void ChangeDeliveryExpectedDeliverTime(DateTime time, IDeliveryOrder order, ICredentials credentials)
            => Delivery(order, credentials).ExpectedDeliverTime = time;

        public void SendDelivery(IDeliveryOrder order, ICredentials credentials)
            => Delivery(order, credentials, DeliveryStatus.Waiting).DeliveryStatus = DeliveryStatus.OnWay;

        public void CancelNewDelivery(IDeliveryOrder order, DeliveryCancelCause cause, string comment, ICredentials credentials)
        {
            var delivery = Delivery(order, credentials, DeliveryStatus.New);
            delivery.DeliveryStatus = DeliveryStatus.Cancelled;
            delivery.Status = OrderStatus.Deleted;
        }

        public void DeletePrintedOrderItems(string comment, WriteoffOptions writeoffOptions, IOrder order, IEnumerable<IOrderItem> items, ICredentials credentials)
        {
            var found = Find(order, credentials);
            if (found.PrintTime == null)
                throw new ConstraintViolationException($"Order {found.Number} is not printed.");
            foreach (var item in items)
                found.ItemList.Remove(item);
        }

        public SplitCheck NeedToSplitOrderBeforePayment(IOrder order) => new SplitCheck
        {
            CheckSplitRequiredResult = ByCashRegister(Find(order)).Count() > 1 ? CheckSplitRequiredResult.ShouldBeSplit : CheckSplitRequiredResult.NotRequired
        };

        /// <summary>
        /// The items of the first cash register stay; those of each other register move to a new
        /// order on the same tables.
        /// </summary>
        public IReadOnlyList<IOrder> SplitOrderBetweenCashRegisters(IOrder order, ICredentials credentials)
        {
            var found = Find(order, credentials);
            var newOrders = new List<IOrder>();
            foreach (var items in ByCashRegister(found).Skip(1))
            {
                var newOrder = new Order { Tables = found.Tables, Waiter = found.Waiter };
                foreach (var item in items)
                {
                    found.ItemList.Remove(item);
                    newOrder.ItemList.Add(item);
                }
                Open(newOrder);
                newOrders.Add(newOrder);
            }
            return newOrders;
        }

        public void AddPaymentItem(decimal sum, string comment, PaymentType paymentType, IOrder order, ICredentials credentials)
            => Find(order, credentials).PaymentList.Add(new PaymentItem { Name = comment, Sum = sum, PaymentType = paymentType });

        public void DeletePaymentItem(PaymentItem payment, IOrder order, ICredentials credentials)
            => Find(order, credentials).PaymentList.Remove(payment);

        /// <summary>
        /// Closes an open order whose payments cover exactly the price of its product items.
        /// </summary>
        public void PayOrder(IOrder order, bool printCheque, ICredentials credentials)
        {
            var found = Find(order, credentials);
            var due = found.ItemList.OfType<IOrderProductItem>().Sum(item => item.Price);
            if (found.Status != OrderStatus.New || found.PaymentList.Sum(payment => payment.Sum) != due)
                throw new ConstraintViolationException($"Order {found.Number} is not open or its payments do not match its sum {due}.");
            found.Status = OrderStatus.Closed;
            found.CloseTime = DateTime.Now;
        }

        private static void Check(ICredentials credentials)
        {
            if (credentials == null)
                throw new ArgumentNullException(nameof(credentials));
        }

        private static IEnumerable<IGrouping<string, OrderProductItem>> ByCashRegister(Order order)
            => order.ItemList.OfType<OrderProductItem>().GroupBy(item => item.Product.CashRegister);

        private Order Find(IOrder order) => (Order)GetOrderById(order.Id);

        private Order Find(IOrder order, ICredentials credentials)
        {
            Check(credentials);
            return Find(order);
        }

        /// <summary>
        /// The delivery, when it is in the required status if one is given.
        /// </summary>
        private DeliveryOrder Delivery(IDeliveryOrder order, ICredentials credentials, DeliveryStatus? required = null)
        {
            var delivery = (DeliveryOrder)Find(order, credentials);
            if (required != null && delivery.DeliveryStatus != required)
                throw new ConstraintViolationException($"Delivery {delivery.Number} is {delivery.DeliveryStatus}, not {required}.");
            return delivery;
        }

        /// <summary>
        /// Saves a new order under the next number; a delivery starts unconfirmed.
        /// </summary>
        private void Open(Order order)
        {
            order.Number = _orders.Count + 1;
            order.OpenTime = DateTime.Now;
            _orders.Add(order);
        }
    }
}
