/*
 * Runs three hub scenarios in order. The first is a State subscription on "prices", fed by two
 * State writes and a delete. The second is a Request subscription on "orders", whose handler
 * pulses back a RequestResult that a PulseExecutionMonitor awaits. The third is a Request
 * subscription on "fruits", whose handler pulses one DataResponsePart per matching row for
 * DataRequestMonitor.Execute to gather. Each subscription is awaited before its writes or requests
 * are issued.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using V.DB;
using V.DB.DataRequests;
using V.DB.Execution;
using V.DB.Stubs;

namespace Example
{
    public class Price
    {
        public string Item { get; set; }
        public decimal Value { get; set; }
    }

    public class Order
    {
        public long RId { get; set; }
        public string Verb { get; set; }
        public string Item { get; set; }
    }

    public static class Program
    {
        public static async Task Main()
        {
            // The DataHub stand-in is this caller's IVClient; its Subscribe is the library's VSubscriptionManager.
            var hub = new DataHub();

            // A State subscription: every price under "prices", kept and merged by the library.
            await hub.Subscribe.ToValue<Price>(VTypes.State, token =>
                Console.WriteLine($"state {token.Type} {string.Join("/", token.Path)}: "
                    + (token.Value == null ? "deleted" : $"{token.Value.Item} costs {token.Value.Value}")), "prices", "*");
            hub.State(new Price { Item = "apple", Value = 1.5m }, "prices", "apple");
            // Writes a bare decimal one segment deeper than the whole Price written above, at the
            // Value member of the apple entry.
            hub.State(2.25m, "prices", "apple", "Value");
            hub.DeleteState("prices", "apple");

            // A back end takes the requests under "orders" and pulses a result back to the monitor.
            await hub.Subscribe.ToValue<Order>(VTypes.Request, token =>
            {
                Console.WriteLine($"back end got {token.Value.Verb} order {token.Value.RId} for {token.Value.Item}");
                // The result echoes the incoming order's RId, and its ResourceURI is orders
                // followed by the item, so orders/apple here.
                hub.Pulse(new RequestResult { RId = token.Value.RId, Result = RequestResultTypes.Success, ResourceURI = new[] { "orders", token.Value.Item } }, "orders");
            }, "orders");
            var monitor = new PulseExecutionMonitor<Order>(hub, new[] { "orders" });
            await monitor.Setup();
            var result = await monitor.CreateAsync(new Order { RId = 7, Item = "apple" }, 5000, "orders");
            Console.WriteLine($"order {result.RId}: {result.Result} at {string.Join("/", result.ResourceURI)}");

            // A data request answered row by row.
            await hub.Subscribe.ToValue<DataRequest<string>>(VTypes.Request, token =>
            {
                // Keeps the names containing the request's Parameters. For "e" that leaves apple
                // and cherry, so rows.Length is 2.
                var rows = new[] { "apple", "banana", "cherry" }.Where(x => x.Contains(token.Value.Parameters)).ToArray();
                for (int i = 0; i < rows.Length; i++)
                {
                    // CurrentRow is one-based, so two matches go out as 1 of 2 and 2 of 2. Each
                    // part carries the requester's ClientId.
                    hub.Pulse(new DataResponsePart<string> { ResponseId = 1, ClientId = token.Value.ClientId, RowCount = rows.Length, CurrentRow = i + 1, Row = rows[i] }, "fruits");
                }
            }, "fruits");
            var fruits = await DataRequestMonitor.Execute<string, string>(hub, "e", 5000, "fruits");
            Console.WriteLine($"fruits with an e: {string.Join(", ", fruits)}");
        }
    }
}
