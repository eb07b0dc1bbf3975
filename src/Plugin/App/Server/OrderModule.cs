/*
 * Exposes order operations as HTTP routes under /api/v1/orders: POST /create and DELETE /close.
 * Each handler logs the method and URL, then reads its query parameters. It sends its
 * order-service call through TryExecuteFunction. Results are serialized with Newtonsoft.Json into
 * a negotiated application/json body. CheckResponseSuccess maps the Success flag to status 200 or
 * 500. Invalid query values get 400 and a BaseResponse carrying the error.
 */
using Nancy;
using Nancy.Extensions;
using Nancy.ModelBinding;
using Nancy.Responses.Negotiation;
using Newtonsoft.Json;
using Plugin.App.Interfaces;
using Plugin.App.Models;
using Resto.Front.Api.Data.Orders;
using Serilog;

namespace Plugin.App.Server
{
    public sealed class OrderModule : NancyModule
    {
        private readonly IOrderService _orderService;
        private readonly ILogger _logger;
        private readonly JsonSerializerSettings _serializerSettings;

        public OrderModule(IOrderService orderService, ILogger logger) : base("/api/v1/orders")
        {
            _orderService = orderService;
            _logger = logger;
            // Ignore makes Json.NET skip a property that would re-enter an object already being
            // written instead of throwing, so object graphs such as the created IOrder can be
            // serialized.
            _serializerSettings = new JsonSerializerSettings()
            {
                ReferenceLoopHandling = ReferenceLoopHandling.Ignore // игнорировать циклы
            };
                
            Post("/create", HandleOrderCreateRequest);
            Delete("/close", HandleOrderCloseRequest);
        }

        private object HandleOrderCreateRequest(object parameters)
        {
            _logger.Information("[{Method}] {Url}", this.Request.Method, this.Request.Url);
            
            CreateResponse orderResponse;

            // Missing query values fall back to gen_type r, order_type h and is_split false; the
            // dynamic values convert to string or bool on assignment. For example,
            // /create?order_type=d&is_split=true yields r, d and true, so a split delivery order
            // is requested.
            string genType = Request.Query.gen_type.HasValue ? Request.Query.gen_type : "r"; // random по умолчанию
            string orderType = Request.Query.order_type.HasValue ? Request.Query.order_type : "h"; // hall по умолчанию
            bool isSplit = Request.Query.is_split.HasValue ? Request.Query.is_split : false;

            // Only gen_type r reaches the order service: order_type d creates a delivery order, h
            // a hall order, and any other value returns 400.
            if (genType == "r")
            {
                switch (orderType)
                {
                    case "d":
                        // The lambda defers the call so that TryExecuteFunction decides when, and
                        // how often, to invoke it.
                        orderResponse =
                            _orderService.TryExecuteFunction(() =>
                                _orderService.TryCreateRandomDeliveryOrder(isSplit));
                        return CheckResponseSuccess(orderResponse);
                    case "h":
                        orderResponse =
                            _orderService.TryExecuteFunction(() => _orderService.TryCreateRandomOrder(isSplit));
                        return CheckResponseSuccess(orderResponse);
                    default:
                        return Negotiate.WithStatusCode(HttpStatusCode.BadRequest)
                            .WithMediaRangeModel(new MediaRange("application/json"),
                                JsonConvert.SerializeObject(
                                    new BaseResponse()
                                    {
                                        Success = false,
                                        ErrorMessage = "передан некорректный параметр order_type"
                                    }, _serializerSettings)
                            );
                }
            }

            // Returns 200 OK with no body and calls no order service method.
            if (genType == "fb")
            {
                return HttpStatusCode.OK;
            }

            // Any other gen_type, for example x, ends here with 400 and a BaseResponse whose
            // Success is false.
            return Negotiate.WithStatusCode(HttpStatusCode.BadRequest)
                .WithMediaRangeModel(new MediaRange("application/json"),
                    JsonConvert.SerializeObject(new BaseResponse()
                    {
                        Success = false, ErrorMessage = "передан некорректный параметр gen_type"
                    }, _serializerSettings)
                );
        }

        private object HandleOrderCloseRequest(object parameters)
        {
            _logger.Information("[{Method}] {Url}", this.Request.Method, this.Request.Url);
            
            // Uses the default retry count; the result maps to 200 or 500 the same way creation
            // results do.
            var response = _orderService.TryExecuteFunction(() => _orderService.TryCloseAllOpenedOrders());

            return CheckResponseSuccess(response);
        }

        /// <summary>
        /// Serializes the whole response, including ErrorMessage and, for CreateResponse, the
        /// Order. The status depends only on Success: true gives 200, false gives 500. The response
        /// must not be null, because Success is read directly.
        /// </summary>
        private object CheckResponseSuccess<T>(T response) where T : BaseResponse
        {
            if (response.Success)
            {
                return Negotiate.WithStatusCode(HttpStatusCode.OK).WithMediaRangeModel(
                    new MediaRange("application/json"),
                    JsonConvert.SerializeObject(response, _serializerSettings)
                );
            }

            return Negotiate.WithStatusCode(HttpStatusCode.InternalServerError).WithMediaRangeModel(
                new MediaRange("application/json"),
                JsonConvert.SerializeObject(response, _serializerSettings)
            );
        }
    }
}
