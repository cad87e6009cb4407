/*
 * Sends one call through each public method of the three telemetry services and prints every call
 * the agent API received, in order. AgentStandIn.Attach must run first, or nothing is recorded. An
 * invalid event name is sent last to show that it is rejected and never reaches the agent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnotro.Core.Diagnostics.Telemetry.Services;
using NewRelicAgent;

// Patches the agent API methods so later calls are appended to AgentStandIn.Calls. A second Attach
// returns early.
AgentStandIn.Attach();

TelemetryEventService.Instance.AddEvent("OrderPlaced",
    new KeyValuePair<string, object>("orderId", 42),
    new KeyValuePair<string, object>("currency", "EUR"));
TelemetryMetricService.Instance.AddRecord("Checkout", "Duration", 1.5f);
TelemetryMetricService.Instance.IncrementCounter("Checkout", "Orders");
TelemetryTransactionService.Instance.AddTransactionAttribute("Cart.Items", 3);
TelemetryTransactionService.Instance.AddTransactionAttributes(new KeyValuePair<string, object>("Cart.Total", 99.9));
TelemetryTransactionService.Instance.AddIdentifierAttributes("user-7", "tenant-1");
TelemetryTransactionService.Instance.AddClientErrorAttribute(true);
TelemetryTransactionService.Instance.IgnoreTransaction();

try
{
    // The space in the event name makes the service throw ArgumentException before any agent call.
    TelemetryEventService.Instance.AddEvent("Order Placed", "orderId", 43);
}
catch (ArgumentException exception)
{
    Console.WriteLine($"Rejected: {exception.Message}");
}

Console.WriteLine("The agent received:");
foreach (var call in AgentStandIn.Calls)
{
    // Attribute sequences print as {key=value, ...}. Other arguments use the invariant culture, so
    // 1.5 and 99.9 print with a dot in any locale.
    var arguments = call.Arguments.Select(argument => argument is IEnumerable<KeyValuePair<string, object>> attributes
        ? "{" + string.Join(", ", attributes.Select(attribute => $"{attribute.Key}={attribute.Value}")) + "}"
        : Convert.ToString(argument, System.Globalization.CultureInfo.InvariantCulture));
    Console.WriteLine($"{call.Method}({string.Join(", ", arguments)})");
}
