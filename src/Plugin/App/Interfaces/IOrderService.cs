/*
 * Declares order operations that report their outcome as BaseResponse or CreateResponse objects.
 * It also declares a generic runner that takes such an operation and a retryCount defaulting to 3.
 */
using Plugin.App.Models;

namespace Plugin.App.Interfaces
{
    public interface IOrderService
    {
        CreateResponse TryCreateRandomOrder(bool isSplit = false);
        CreateResponse TryCreateRandomDeliveryOrder(bool isSplit = false);
        BaseResponse TryCloseAllOpenedOrders();
        BaseResponse TrySetDeliveryOrdersToSended();
        T TryExecuteFunction<T>(System.Func<T> functionToExecute, int retryCount = 3) where T : BaseResponse;
    }
}
