// Does the terminal's part outside the terminal: sets up the stand-in terminal from a data file
// (default: the sample), loads the plugin, and on Enter or the end of input unloads it and lists
// the terminal's orders.
using System;
using System.IO;
using System.Linq;
using Resto.Front.Api;
using Resto.Front.Api.Data.Orders;

PluginContext.Load(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "sample.json"));
var plugin = new Plugin.EntryPoint();
Console.WriteLine("Press Enter to stop.");
Console.ReadLine();
plugin.Dispose();

foreach (var order in PluginContext.Operations.GetOrders(true, true))
{
    var delivery = order as IDeliveryOrder;
    Console.WriteLine(delivery == null
        ? $"Order {order.Number}: hall, {order.Status}"
        : $"Order {order.Number}: delivery, {order.Status}, delivery {delivery.DeliveryStatus}");
    foreach (var item in order.Items.OfType<OrderProductItem>())
        Console.WriteLine($"  {item.Name}: {item.Price}");
    foreach (var payment in order.Payments)
        Console.WriteLine($"  paid {payment.Sum} in {payment.PaymentType?.Name}");
}
