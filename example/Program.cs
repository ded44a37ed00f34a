// Example: finds a receiver's orders and prints each one's receiver details.
// Usage: dotnet run --project example -- CUSTOMER_ID RECEIVER_NAME PHONE
using System;
using Torvoza.Brineren.Api.WeixinVideoShopSafe;

var client = new ApiEncryptClient(args[0]);
var orderIds = client.SearchByReceiver(args[1], args[2]);
if (orderIds == null || orderIds.Count == 0)
{
    Console.WriteLine($"No order found for {args[1]} {args[2]}.");
    return;
}
foreach (var orderId in orderIds)
{
    var info = client.Decrypt(orderId);
    Console.WriteLine($"{orderId}: {info?.ReceiverName}, {info?.ReceiverMobile}, {info?.ReceiverAddress}");
}
