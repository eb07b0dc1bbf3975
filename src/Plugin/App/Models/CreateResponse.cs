/*
 * Extends the base result with the IOrder that a create operation produced.
 */
using Resto.Front.Api.Data.Orders;

namespace Plugin.App.Models
{
    public class CreateResponse : BaseResponse
    {
        public IOrder Order { get; set; }
    }
}
