using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using Nancy.TinyIoc;
using Newtonsoft.Json.Linq;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Plugin.App.Services;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;
using Resto.Front.Api.Data.Payments;
using Serilog;
using Xunit;

// The tests share the static PluginContext and port 80.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Plugin.Tests
{
    /// <summary>
    /// The plugin as the terminal loads it, on the stand-in terminal set up from terminal.json;
    /// requests go to its HTTP service on localhost:80.
    /// </summary>
    public sealed class PluginTests
    {
        /// <summary>
        /// The base ends in a slash, so "create?..." resolves to /api/v1/orders/create, while a
        /// path starting with "/", as in "/nothing", resolves from the host root.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient { BaseAddress = new Uri("http://localhost/api/v1/orders/") };

        [Fact]
        public void Start_ServesHttpOnPort80()
        {
            using (Start())
                Assert.Equal(HttpStatusCode.NotFound, Send(HttpMethod.Get, "/nothing").Status);
        }

        [Fact]
        public void CreateHallOrder_PutsAProductOver100OnTheHostSectionsTables_AndABarProductWhenSplit()
        {
            using (Start())
            {
                // With no query the route makes a hall order, expected to hold only Steak on
                // tables 1 and 2.
                var order = Create();
                Assert.Equal(new[] { "Steak" }, order["Items"].Select(item => (string)item["Name"]));
                Assert.Equal(new[] { 1, 2 }, order["Tables"].Select(table => (int)table["Number"]));
                // With is_split the order gets a second item, whose product's cash register is
                // expected to be Bar.
                Assert.Equal("Bar", (string)Create("?is_split=true")["Items"][1]["Product"]["CashRegister"]);

                // Without the retries of the route, every split create must find a bar product.
                var service = new RequestContainer().Build().Resolve<IOrderService>();
                // Each of 20 direct calls must succeed on its own.
                Assert.All(Enumerable.Range(0, 20), _ => Assert.True(service.TryCreateRandomOrder(true).Success));
            }
        }

        [Fact]
        public void CreateDeliveryOrder_ForAClientsMainPhone_OnAnActiveStreet()
        {
            using (Start())
            {
                var order = Create("?order_type=d");
                Assert.Equal("777", (string)order["Phone"]);
                // The address is expected on the street at index 1 of all streets.
                Assert.Equal(PluginContext.Operations.GetAllStreets()[1].Id, (Guid)order["Address"]["StreetId"]);
                Assert.Equal(OrderServiceTypes.DeliveryByClient, (OrderServiceTypes)(int)order["OrderType"]["OrderServiceType"]);
                // A new delivery is expected to start unconfirmed.
                Assert.Equal(DeliveryStatus.Unconfirmed, (DeliveryStatus)(int)order["DeliveryStatus"]);
                Assert.Equal("Steak", (string)order["Items"][0]["Name"]);
            }
        }

        [Fact]
        public void CreateRoute_RejectsUnknownTypes_AndFbAnswersABare200()
        {
            using (Start())
            {
                // The whole body is compared as a string, so the order of its properties matters
                // too.
                Assert.Equal((HttpStatusCode.BadRequest, "{\"ErrorMessage\":\"передан некорректный параметр order_type\",\"Success\":false}"),
                    Send(HttpMethod.Post, "create?order_type=x"));
                var (status, body) = Send(HttpMethod.Post, "create?gen_type=zz");
                Assert.Equal(HttpStatusCode.BadRequest, status);
                Assert.Contains("gen_type", body);
                Assert.Equal((HttpStatusCode.OK, ""), Send(HttpMethod.Post, "create?gen_type=fb"));
                // GetOrders(true, true) includes deleted and closed orders, so no rejected or fb
                // request may have created any order.
                Assert.Empty(PluginContext.Operations.GetOrders(true, true));
            }
        }

        [Fact]
        public void Create_WithTheUsersPinRefused_AnswersAJsonError()
        {
            var dataFile = Path.GetTempFileName();
            // The user's pin in a temporary copy of the data becomes 0000, so when the plugin
            // authenticates, AuthenticateByPin finds no user and throws
            // ConstraintViolationException.
            File.WriteAllText(dataFile, File.ReadAllText("terminal.json").Replace("<user-pin>", "0000"));
            using (Start(dataFile))
            {
                var (status, body) = Send(HttpMethod.Post, "create");
                Assert.Equal(HttpStatusCode.InternalServerError, status);
                Assert.False((bool)JObject.Parse(body)["Success"]);
                Assert.Empty(PluginContext.Operations.GetOrders(true, true));
            }
        }

        [Fact]
        public void CloseAll_SplitsHallOrdersByCashRegister_PaysThemInCash_AndCancelsNewDeliveries()
        {
            using (Start())
            {
                Create("?is_split=true");
                Create("?order_type=d");
                var (status, body) = Send(HttpMethod.Delete, "close");
                Assert.Equal(HttpStatusCode.OK, status);
                Assert.True((bool)JObject.Parse(body)["Success"]);

                var orders = PluginContext.Operations.GetOrders(true, true);
                var hallOrders = orders.Where(order => !(order is IDeliveryOrder)).ToList();
                // The split order holds one product item for each of two cash registers, so
                // splitting leaves the original order and adds one new order.
                Assert.Equal(2, hallOrders.Count);
                Assert.All(hallOrders, order =>
                {
                    Assert.Equal(OrderStatus.Closed, order.Status);
                    var payment = Assert.Single(order.Payments);
                    Assert.Equal(PaymentTypeKind.Cash, payment.PaymentType.Kind);
                    // PayOrder accepts only payments that equal the sum of the item prices, so
                    // each single cash payment has to match its single item's price.
                    Assert.Equal(((IOrderProductItem)Assert.Single(order.Items)).Price, payment.Sum);
                });
                var delivery = orders.OfType<IDeliveryOrder>().Single();
                Assert.Equal((OrderStatus.Deleted, DeliveryStatus.Cancelled), (delivery.Status, delivery.DeliveryStatus));
            }
        }

        [Fact]
        public void SetDeliveryOrdersToSended_DeliversAFreshDelivery_ThenCloseWritesOffItsItemsAndClosesIt()
        {
            using (Start())
            {
                var id = (Guid)Create("?order_type=d")["Id"];
                var result = new RequestContainer().Build().Resolve<IOrderService>().TrySetDeliveryOrdersToSended();
                Assert.True(result.Success, result.ErrorMessage);
                var delivery = PluginContext.Operations.GetDeliveryOrderById(id);
                Assert.Equal(DeliveryStatus.Delivered, delivery.DeliveryStatus);
                Assert.NotNull(delivery.PrintTime);

                Assert.Equal(HttpStatusCode.OK, Send(HttpMethod.Delete, "close").Status);
                delivery = PluginContext.Operations.GetDeliveryOrderById(id);
                Assert.Equal((OrderStatus.Closed, DeliveryStatus.Closed), (delivery.Status, delivery.DeliveryStatus));
                // DeletePrintedOrderItems throws on an order with no print time, so the print
                // during sending is what lets close write these items off.
                Assert.Empty(delivery.Items);
                // With no items left the amount due is 0, so a single payment of 0 passes
                // PayOrder's exact-match check.
                Assert.Equal(0m, Assert.Single(delivery.Payments).Sum);
            }
        }

        [Fact]
        public void Dispose_StopsTheServer_AndFreesThePort()
        {
            Start().Dispose();
            // Binding loopback port 80 throws SocketException if the disposed server still holds
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 80);
            listener.Start();
            listener.Stop();
        }

        [Fact]
        public void TryExecuteFunction_RetriesThreeTimes_AndReturnsTheLastResult()
        {
            // Only TryExecuteFunction is used here, so the other dependencies can be null, and a
            // logger with no sinks writes nothing.
            var service = new OrderService(null, null, new LoggerConfiguration().CreateLogger());
            var calls = 0;
            var result = service.TryExecuteFunction(() => new BaseResponse { ErrorMessage = (++calls).ToString() });
            // Success is never set, so the function runs once plus three retries, and the result
            // returned is the fourth, numbered "4".
            Assert.Equal((4, "4"), (calls, result.ErrorMessage));

            calls = 0;
            // The second call succeeds, so no further retries follow.
            service.TryExecuteFunction(() => new BaseResponse { Success = ++calls == 2 });
            Assert.Equal(2, calls);
        }

        private static EntryPoint Start(string dataFile = "terminal.json")
        {
            // The context is loaded before the entry point is created, so the plugin starts on
            // this file's data.
            PluginContext.Load(dataFile);
            return new EntryPoint();
        }

        private static (HttpStatusCode Status, string Body) Send(HttpMethod method, string path)
        {
            // Sends synchronously, and reads the body by blocking on its task.
            using (var response = Http.Send(new HttpRequestMessage(method, path)))
                return (response.StatusCode, response.Content.ReadAsStringAsync().Result);
        }

        private static JToken Create(string query = "")
        {
            var (status, body) = Send(HttpMethod.Post, "create" + query);
            Assert.Equal(HttpStatusCode.OK, status);
            // Only a 200 answer is parsed, and its Order property is returned.
            return JObject.Parse(body)["Order"];
        }

        /// <summary>
        /// Fills a request container as the plugin's bootstrapper does for each request.
        /// </summary>
        private sealed class RequestContainer : NancyBootstrapper
        {
            public RequestContainer() : base(Log.Logger)
            {
            }

            public TinyIoCContainer Build()
            {
                var container = new TinyIoCContainer();
                ConfigureRequestContainer(container, null);
                return container;
            }
        }
    }
}
