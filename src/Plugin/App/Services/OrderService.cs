/*
 * Creates test orders with random content and moves open orders through their lifecycle in the
 * front system. Delivery orders are moved from confirmation to delivered, and recent orders can be
 * paid in cash and closed. All reads and most changes go through the injected operation service
 * with the held credentials, either as direct calls or through an edit session that collects
 * several changes and submits them at once. Public methods catch failures and return them as a
 * response with a Success flag and a message. TryExecuteFunction can rerun a call while that flag
 * stays false, and orders are re-read by id after changes so that later status checks see the new
 * state.
 */
using Resto.Front.Api;
using Resto.Front.Api.Data.Assortment;
using Resto.Front.Api.Data.Brd;
using Resto.Front.Api.Data.Common;
using Resto.Front.Api.Data.Kitchen;
using Resto.Front.Api.Data.Organization;
using Resto.Front.Api.Data.Organization.Sections;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Resto.Front.Api.Data.Security;
using Resto.Front.Api.Editors;
using Resto.Front.Api.Editors.Stubs;
using Resto.Front.Api.Data.Search;
using Resto.Front.Api.Exceptions;
using Resto.Front.Api.Extensions;
using Serilog;
using System;
using System.Collections.Generic;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Polly;
using System.Linq;

namespace Plugin.App.Services
{
    public sealed class OrderService : IOrderService
    {
        /// <summary>
        /// Every order lookup, edit session and submit in this class goes through this service.
        /// </summary>
        readonly IOperationService _operationService;
        /// <summary>
        /// Passed with each change that requires authorisation, including every SubmitChanges call.
        /// </summary>
        readonly ICredentials _credentials;
        private readonly ILogger _logger;
        
        public OrderService(IOperationService operationService, ICredentials credentials, ILogger logger)
        {
            _operationService = operationService;
            _credentials = credentials;
            _logger = logger;
        }
        
        /// <summary>
        /// Runs the function once and then retries while the returned response has Success false,
        /// for at most retryCount extra calls. With the default of 3 that is at most four calls.
        /// The last response is returned even if it still failed. Each failed attempt is logged
        /// with its number and error message. Exceptions are not handled by this policy and pass
        /// through to the caller.
        /// </summary>
        public T TryExecuteFunction<T>(Func<T> functionToExecute, int retryCount = 3) where T : BaseResponse
        {
            var retryPolicy = Policy
                .HandleResult<T>(r => !r.Success)
                .Retry(retryCount, (result, retryAttempt) => _logger.Information("Попытка {RetryAttempt} выполнить метод не удалась, ошибка: {ErrorMessage}", retryAttempt, result.Result?.ErrorMessage));

            return retryPolicy.Execute(functionToExecute);
        }

        /// <summary>
        /// Builds a delivery order for a random client with a main phone, a random address, an
        /// expected time one hour from now, and the first order type of kind DeliveryByClient. It
        /// then adds products and submits the session. If no client is found, reading its phones
        /// throws, and the general handler turns that into a failure response.
        /// </summary>
        public CreateResponse TryCreateRandomDeliveryOrder(bool isSplit = false)
        {
            try
            {
                var editSession = _operationService.CreateEditSession();
                var client = GetRandomClient();
                // The id is kept so the created order can be found again among the delivery orders
                // after submit.
                var orderId = Guid.NewGuid();
                var deliveryOrder = editSession.CreateDeliveryOrder(
                    orderId,
                    Guid.NewGuid(),
                    null, 
                    DateTime.Now, 
                    client.Phones.FirstOrDefault(p => p.IsMain).Value, 
                    GetRandomAddressDto(),
                    DateTime.Now + TimeSpan.FromHours(1),
                    _operationService.GetOrderTypes().FirstOrDefault(t => t.OrderServiceType == OrderServiceTypes.DeliveryByClient),
                    client,
                    _operationService.GetCurrentUser(), 
                    default, 
                    false);
                
                AddRandomProduct(deliveryOrder, editSession, isSplit);
                
                _operationService.SubmitChanges(editSession, _credentials);
                
                _logger.Information("Создан рандомный заказ доставки");
                
                // FirstOrDefault means Order is null if the new order is not in the list, even
                // though Success is true.
                return new CreateResponse { Success = true, Order = _operationService.GetDeliveryOrders(false).FirstOrDefault(x => x.Id == orderId) };
            }
            catch (EntityAlreadyInUseException)
            {
                _logger.Information("Создание рандомного заказа выдало ошибку EntityAlreadyInUseException");
                return new CreateResponse { Success = false, ErrorMessage = "Создание рандомного заказа выдало ошибку EntityAlreadyInUseException" };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при создании рандомного заказа: {ErrorMessage}", ex.Message);
                return new CreateResponse { Success = false, ErrorMessage = ex.Message };
            }
        }
        
        /// <summary>
        /// Creates a hall order on every table of the first restaurant section of the host terminal
        /// group, adds products, and submits it. The saved order is then looked up through the id
        /// that the submit result maps to the stub.
        /// </summary>
        public CreateResponse TryCreateRandomOrder(bool isSplit = false)
        {
            try
            {
                var editSession = _operationService.CreateEditSession();
                // Only the first section is used; tables in other sections of the group are not
                // included.
                var terminalGroupsRestaurantSection = _operationService.GetTerminalsGroupRestaurantSections(_operationService.GetHostTerminalsGroup()).FirstOrDefault();
                var tables = _operationService.GetTables().Where(i => i.RestaurantSection == terminalGroupsRestaurantSection).ToList();
                var orderStub = editSession.CreateOrder(tables, null, false, _operationService.GetCurrentUser());
                AddRandomProduct(orderStub, editSession, isSplit);
                // The submit result links each stub created in the session to the saved entity,
                // which is how the real order id is obtained below.
                var submittedEntities = _operationService.SubmitChanges(editSession, _credentials);
                
                _logger.Information("Создан рандомный заказ");

                return new CreateResponse
                {
                    Success = true, 
                    Order = _operationService.GetOrderById(submittedEntities.Get(orderStub).Id)
                };
            }
            catch (EntityAlreadyInUseException)
            {
                _logger.Information("Создание рандомного заказа выдало ошибку EntityAlreadyInUseException");
                return new CreateResponse { Success = false, ErrorMessage = "Создание рандомного заказа выдало ошибку EntityAlreadyInUseException" };
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "Ошибка при создании рандомного заказа: {ErrorMessage}", ex.Message);
                return new CreateResponse { Success = false, ErrorMessage = ex.Message };
            }
        }
        
        /// <summary>
        /// Advances each delivery order opened within the last hour that is neither closed nor
        /// deleted. Unconfirmed orders get a confirm time. New orders have cooking items printed,
        /// kitchen items marked processed and an expected time set. Waiting orders are sent, and
        /// orders on the way are marked delivered. The order is re-read after each step, so a
        /// single call can carry one order from Unconfirmed to delivered. Hall orders are skipped.
        /// </summary>
        public BaseResponse TrySetDeliveryOrdersToSended()
        {
            try
            {
                // Example of the time filter: an order opened 50 minutes ago gives 0.83 hours and
                // is handled; one opened 70 minutes ago gives 1.17 and is skipped. ToList takes a
                // snapshot before any order is changed.
                foreach (var order in _operationService.GetOrders(false, false).Where(order => !order.CloseTime.HasValue).Where(order => order.Status != OrderStatus.Deleted && order.Status != OrderStatus.Closed).Where(order => (DateTime.Now - order.OpenTime).TotalHours < 1).ToList())
                {
                    if (order is IDeliveryOrder deliveryOrder)
                    {
                        if (deliveryOrder.DeliveryStatus == DeliveryStatus.Unconfirmed)
                        {
                            _operationService.ChangeDeliveryConfirmTime(DateTime.Now, deliveryOrder, _credentials);
                            deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                        }

                        if (deliveryOrder.DeliveryStatus == DeliveryStatus.New)
                        {
                            _operationService.PrintOrderItems(deliveryOrder, GetOrderCookingItems(deliveryOrder), _credentials);
                            // The kitchen order is matched through its base order id after
                            // printing. All of its items are marked processed with no modifiers.
                            var kitchenOrder = _operationService.GetKitchenOrders().FirstOrDefault(k => k.BaseOrderId == deliveryOrder.Id);
                            _operationService.ChangeKitchenOrderItemsProcessingStatus(kitchenOrder, kitchenOrder.Items, new List<IKitchenOrderModifierItem>(), KitchenOrderItemProcessingStatus.Processed);
                            deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                            _operationService.ChangeDeliveryExpectedDeliverTime(DateTime.Now, deliveryOrder, _credentials);
                            deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                        }

                        if (deliveryOrder.DeliveryStatus == DeliveryStatus.Waiting)
                        {
                            _operationService.SendDelivery(deliveryOrder, _credentials);
                            deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                        }

                        if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay)
                        {
                            // Marking delivered and setting the actual delivery time are collected
                            // in one session and submitted together.
                            var editSession = _operationService.CreateEditSession();
                            editSession.SetDeliveryDelivered(deliveryOrder);
                            editSession.ChangeDeliveryActualDeliverTime(DateTime.Now, deliveryOrder);
                            _operationService.SubmitChanges(editSession, _credentials);
                        }
                    }
                }
                
                return new BaseResponse { Success = true };
            }
            catch (Exception e)
            {
                return new BaseResponse { Success = false, ErrorMessage = e.Message };
            }
        }
        
        /// <summary>
        /// Pays and closes each order opened within the last six hours that is neither closed nor
        /// deleted, sending delivery and hall orders to separate helpers. The shared response
        /// starts as success. Each helper that fails sets it to false and appends its message
        /// followed by "; ", so one call can report several errors.
        /// </summary>
        public BaseResponse TryCloseAllOpenedOrders()
        {
            var response = new BaseResponse { Success = true };
            
            foreach (var order in _operationService.GetOrders(false, false).Where(order => !order.CloseTime.HasValue).Where(order => order.Status != OrderStatus.Deleted && order.Status != OrderStatus.Closed).Where(order => (DateTime.Now - order.OpenTime).TotalHours < 6).ToList())
            {
                //Если заказ является заказом доставки
                if (order is IDeliveryOrder deliveryOrder)
                {
                    CloseDeliveryOrder(deliveryOrder, ref response);
                }
                else //Если заказ в зале
                {
                    CloseHallOrder(order, ref response);
                }
            }
            
            if (response.Success)
            {
                _logger.Information("Все заказы закрыты");
            }
            else
            {
                _logger.Warning("Не удалось закрыть все заказы");
            }
            
            return response;
        }

        /// <summary>
        /// If the order must be split between cash registers, each resulting order is re-read and
        /// paid first; after that the original order is paid. A lock conflict is only logged and
        /// leaves the response successful, while other errors mark it failed.
        /// </summary>
        private void CloseHallOrder(IOrder order, ref BaseResponse response)
        {
            try
            {
                //Если до оплаты нужно разделить заказ
                if (_operationService.NeedToSplitOrderBeforePayment(order).CheckSplitRequiredResult == CheckSplitRequiredResult.ShouldBeSplit)
                {
                    foreach (var newOrder in _operationService.SplitOrderBetweenCashRegisters(order, _credentials))
                    {
                        var orderWithSplitItems = _operationService.GetOrderById(newOrder.Id);
                        PayHallOrder(orderWithSplitItems);
                    }
                }
                
                PayHallOrder(order);
            }
            catch (ArgumentOutOfRangeException ex)
            {
                response.Success = false;
                response.ErrorMessage += ex.Message + "; ";
                _logger.Error(ex, "Ошибка при удалении заказа {Number}:{Id}: {ErrorMessage}", order.Number, order.Id, ex.Message);
            }
            catch (EntityAlreadyInUseException)
            {
                _logger.Information("Удаление заказа {Number}:{Id} выдало ошибку EntityAlreadyInUseException", order.Number, order.Id);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage += ex.Message + "; ";
                _logger.Error(ex, "Ошибка при удалении заказа {Number}:{Id}: {ErrorMessage}", order.Number, order.Id, ex.Message);
            }
        }

        /// <summary>
        /// Confirms an unconfirmed order and removes printed items using the first active removal
        /// type. An order still in New status is cancelled with the first cancel cause and the
        /// method returns. Any other order has its payments replaced by one cash payment and is
        /// paid. For DeliveryByClient orders, the delivery is then marked delivered if it is on the
        /// way, and a close time is set.
        /// </summary>
        private void CloseDeliveryOrder(IDeliveryOrder deliveryOrder, ref BaseResponse response)
        {
            try
            {
                if (deliveryOrder.DeliveryStatus == DeliveryStatus.Unconfirmed)
                {
                    _operationService.ChangeDeliveryConfirmTime(DateTime.Now, deliveryOrder, _credentials);
                    deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                }
                    
                if (deliveryOrder.PrintTime != null)
                {
                    try
                    {
                        var writeOffOption = WriteoffOptions.Auto(_operationService.GetActiveRemovalTypes().FirstOrDefault(), null);
                        _operationService.DeletePrintedOrderItems("meh", writeOffOption, deliveryOrder, deliveryOrder.Items, _credentials);
                        deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                    }
                    catch (ConstraintViolationException)
                    {
                    }
                }

                if (deliveryOrder.DeliveryStatus == DeliveryStatus.New)
                {
                    var deliveryCancelCause = _operationService.GetDeliveryCancelCauses().FirstOrDefault();
                    _operationService.CancelNewDelivery(deliveryOrder, deliveryCancelCause, "meh", _credentials);
                    return;
                }
                    
                // Existing payments are removed first so that the single cash payment added below
                // is the only one on the order.
                if (deliveryOrder.Payments.Any())
                {
                    foreach (var payment in deliveryOrder.Payments)
                    {
                        _operationService.DeletePaymentItem(payment, deliveryOrder, _credentials);
                        deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                    }
                }

                // Sums the Price of product items only. For example, two products priced 150 and
                // 200 give a cash payment of 350.
                var totalSum = deliveryOrder.Items
                    .Where(item => item is IOrderProductItem)
                    .Select(item => (item as IOrderProductItem).Price).Sum();

                var paymentType = _operationService.GetPaymentTypes()
                    .FirstOrDefault(t => t.Kind == PaymentTypeKind.Cash);

                // Re-read before paying so the payment is added to the order as it is after the
                // deletions above.
                deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                _operationService.AddPaymentItem(totalSum, null, paymentType, deliveryOrder, _credentials);
                _operationService.PayOrder(deliveryOrder, true, _credentials);
                    
                //Обработка получения доставки в случае доставки
                if (deliveryOrder.OrderType.OrderServiceType == OrderServiceTypes.DeliveryByClient)
                {
                    deliveryOrder = _operationService.GetDeliveryOrderById(deliveryOrder.Id);
                    var editSession = _operationService.CreateEditSession();
                        
                    // Only an order on the way is marked delivered; the close time is set whatever
                    // the status.
                    if (deliveryOrder.DeliveryStatus == DeliveryStatus.OnWay)
                    {
                        editSession.SetDeliveryDelivered(deliveryOrder);
                        editSession.ChangeDeliveryActualDeliverTime(DateTime.Now, deliveryOrder);
                    }
                        
                    editSession.SetDeliveryCloseTime(DateTime.Now, deliveryOrder);
                    _operationService.SubmitChanges(editSession, _credentials);
                }
            }
            catch (EntityAlreadyInUseException)
            {
                _logger.Information("Удаление заказа доставки {Number}:{Id} выдало ошибку EntityAlreadyInUseException", deliveryOrder.Number, deliveryOrder.Id);
            }
            catch (Exception ex)
            {
                response.Success = false;
                response.ErrorMessage += ex.Message + "; ";
                _logger.Error(ex, "Ошибка при удалении заказа доставки {Number}:{Id}: {ErrorMessage}", deliveryOrder.Number, deliveryOrder.Id, ex.Message);
            }
        }

        /// <summary>
        /// Removes existing payments, adds one cash payment equal to the sum of product item
        /// prices, and pays the order. This uses the first payment type of cash kind and the order
        /// object as passed in.
        /// </summary>
        private void PayHallOrder(IOrder order)
        {
            if (order.Payments.Any())
            {
                foreach (var payment in order.Payments)
                {
                    _operationService.DeletePaymentItem(payment, order, _credentials);
                }
            }

            //Тут высчитывается Сумма (ниже)
            var totalSum = order.Items
                .Where(item => item is IOrderProductItem)
                .Select(item => (item as IOrderProductItem).Price).Sum();

            //Тут добавляется айтем наличных (ниже)
            var paymentType = _operationService.GetPaymentTypes()
                .FirstOrDefault(t => t.Kind == PaymentTypeKind.Cash);

            _operationService.AddPaymentItem(totalSum, null, paymentType, order, _credentials);
            _operationService.GetOrderById(order.Id);
            //Этот метод закрывает заказ (ниже)
            _operationService.PayOrder(order, true, _credentials);
        }
        
        /// <summary>
        /// Adds a guest and one product with amount 1. If adding throws, another random product is
        /// tried, up to five attempts; after five failures no product from this step is added. When
        /// isSplit is set, one more item chosen by fast code is added for the same guest.
        /// </summary>
        private void AddRandomProduct(IOrderStub orderStub, IEditSession editSession, bool isSplit)
        {
            var guestItemStub = editSession.AddOrderGuest("ivan", orderStub);
            
            for (int i = 0; i < 5; i++)
            {
                try
                {
                    editSession.AddOrderProductItem(1.00m, GetRandomProduct(), orderStub, guestItemStub);
                }
                catch (Exception)
                {
                    continue;
                }
                
                break;
            }
            
            if (isSplit)
                editSession.AddOrderProductItem(1.00m, GetRandomBarProduct(), orderStub, guestItemStub);
        }

        /// <summary>
        /// Picks a random active product priced above 100. Random.Next has an exclusive upper
        /// bound, so an index from 0 to Count-1 is drawn. If the list is empty, Next(0, 0) gives 0,
        /// indexing throws, and null is returned after the error is logged.
        /// </summary>
        private IProduct GetRandomProduct()
        {
            try
            {
                var productsList = _operationService.GetActiveProducts().Where(prod => prod.Price > 100.0m).ToList();
                
                var selectedProduct = productsList[new Random().Next(0, productsList.Count)];
                
                _logger.Information("Выбранный случайный продукт: {Name}, цена: {Price}", selectedProduct.Name, selectedProduct.Price);
                
                return selectedProduct;
            }
            catch (Exception ex)
            {
                _logger.Error(ex,"При выборе рандомного продукта произошла ошибка");
                return null;
            }
        }
        
        private IClient GetRandomClient()
        {
            var rnd = new Random();
            // Each attempt searches clients by one random letter from this set and takes the first
            // match that has a main phone.
            const string chars = "abcdefghijklmnopqrstuvwyz";
            IClient client = null;

            // At most ten searches are made; if none finds a client with a main phone, null is
            // returned.
            for (var i = 0; i < 10; i++)
            {
                // Only the first search match with a main phone is taken, so the result is not
                // uniform across all clients.
                client = 
                    _operationService.SearchClients(chars.ElementAt(rnd.Next(0, chars.Length)).ToString(), _credentials, SearchType.ContainsAll, ClientFields.All)
                .FirstOrDefault(c => c.Phones.Any(p => p.IsMain));
                
                if (client != null)
                    break;
            }

            return client;
        }
        
        /// <summary>
        /// Uses active streets, falling back to all streets when the active list is null or empty.
        /// The street is chosen at random, and house, floor, flat, building and entrance are each a
        /// single digit from 0 to 9 written as text. If both lists are empty, choosing the street
        /// throws.
        /// </summary>
        private AddressDto GetRandomAddressDto()
        {
            var rnd = new Random();
            var streets = _operationService.GetActiveStreets();

            if (streets == null || !streets.Any())
            {
                streets = _operationService.GetAllStreets();
            }

            return 
            new AddressDto() { StreetId = streets.ElementAt(rnd.Next(0, streets.Count)).Id, House = rnd.Next(0,10).ToString(), Floor = rnd.Next(0,10).ToString(), Flat = rnd.Next(0,10).ToString(), Building = rnd.Next(0,10).ToString(), Entrance = rnd.Next(0,10).ToString() };
        }
        
        /// <summary>
        /// The same fast codes are used on each call, and each code has the same chance of being
        /// drawn.
        /// </summary>
        private IProduct GetRandomBarProduct()
        {
            var codes = new List<string>
            {
                "3999",
                "1444"
            };
            
            // One code is drawn at random; the result is null if no product has it.
            var code = codes[new Random().Next(0, codes.Count)];
            return
                _operationService.GetActiveProducts().FirstOrDefault(prod =>
                    prod.FastCode == code);
        }

        /// <summary>
        /// Keeps the order's items that are cooking items, in their original order; these are what
        /// gets printed when a delivery is in New status.
        /// </summary>
        private List<IOrderCookingItem> GetOrderCookingItems(IDeliveryOrder order)
        {
            var items = new List<IOrderCookingItem>();
            
            foreach (var item in order.Items)
            {
                if (item is IOrderCookingItem cookingItem)
                {
                    items.Add(cookingItem);
                }
            }
            
            return items;
        }
        
        /// <summary>
        /// Writes the same retry message as the callback built in TryExecuteFunction, taking the
        /// failed response and the attempt number.
        /// </summary>
        private void LogRetryAttempt<T>(DelegateResult<T> result, int retryAttempt) where T : BaseResponse
        {
            _logger.Information("Попытка {RetryAttempt} выполнить метод не удалась, ошибка: {ErrorMessage}", retryAttempt, result.Result?.ErrorMessage);
        }
    }
}
