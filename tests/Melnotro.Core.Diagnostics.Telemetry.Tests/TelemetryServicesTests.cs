/*
 * Checks how each telemetry service turns its inputs into agent API calls: name prefixes, metric
 * paths, identifier attributes and kill switches. Each test attaches the agent patches and empties
 * the shared static Calls list in the constructor. It then drives either the shared Instance or a
 * freshly built service and compares the recorded calls in order. Parallel runs are disabled
 * because the Calls list and the environment variables are process-wide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Melnotro.Core.Diagnostics.Telemetry.Models.Constants;
using Melnotro.Core.Diagnostics.Telemetry.Services;
using NewRelicAgent;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Melnotro.Core.Diagnostics.Telemetry.Tests
{
    public class TelemetryServicesTests
    {
        public TelemetryServicesTests()
        {
            AgentStandIn.Attach();
            // xUnit builds a new class instance per test, but Calls is static, so clearing here
            // isolates each test's recorded calls.
            AgentStandIn.Calls.Clear();
        }

        private static KeyValuePair<string, object> Attribute(string name, object value)
        {
            return new KeyValuePair<string, object>(name, value);
        }

        /// <summary>
        /// With no arguments, this asserts that the agent received no call at all.
        /// </summary>
        private static void AssertCalls(params AgentCall[] expected)
        {
            Assert.Equal(expected.Select(call => call.Method), AgentStandIn.Calls.Select(call => call.Method));
            // Method names and arguments are compared separately. Record equality would compare
            // the object[] references, while Assert.Equal compares the sequences element by
            // element.
            Assert.Equal(expected.Select(call => call.Arguments), AgentStandIn.Calls.Select(call => call.Arguments));
        }

        [Fact]
        public void AddEvent_RecordsPrefixedEventWithAttributes()
        {
            var attributes = new[] { Attribute("orderId", 42), Attribute("Order.Currency", "EUR") };

            TelemetryEventService.Instance.AddEvent("OrderPlaced", attributes);
            TelemetryEventService.Instance.AddEvent("OrderPlaced", "Quantity", 3);

            // The event name gains a "Melnotro:" prefix. The single name/value overload wraps its
            // pair in a one-element attribute array.
            AssertCalls(
                new AgentCall("RecordCustomEvent", new object[] { "Melnotro:OrderPlaced", attributes }),
                new AgentCall("RecordCustomEvent", new object[] { "Melnotro:OrderPlaced", new[] { Attribute("Quantity", 3) } }));
        }

        [Fact]
        public void AddRecord_RecordsMetricUnderCustomCategory()
        {
            TelemetryMetricService.Instance.AddRecord("Checkout", "Duration", 1.5f);

            // The metric path is "Custom/Melnotro." + category + "/" + name, giving
            // "Custom/Melnotro.Checkout/Duration".
            AssertCalls(new AgentCall("RecordMetric", new object[] { "Custom/Melnotro.Checkout/Duration", 1.5f }));
        }

        [Fact]
        public void IncrementCounter_IncrementsCounterUnderCustomCategory()
        {
            TelemetryMetricService.Instance.IncrementCounter("Checkout", "Orders");

            AssertCalls(new AgentCall("IncrementCounter", new object[] { "Custom/Melnotro.Checkout/Orders" }));
        }

        [Fact]
        public void AddTransactionAttributes_AddsPrefixedAttributesToCurrentTransaction()
        {
            TelemetryTransactionService.Instance.AddTransactionAttribute("Cart.Items", 3);
            TelemetryTransactionService.Instance.AddTransactionAttributes(Attribute("Cart.Total", 99.9));

            // Each attribute becomes its own AddCustomAttribute call, with "Melnotro." prefixed to
            // its name.
            AssertCalls(
                new AgentCall("AddCustomAttribute", new object[] { "Melnotro.Cart.Items", 3 }),
                new AgentCall("AddCustomAttribute", new object[] { "Melnotro.Cart.Total", 99.9 }));
        }

        [Fact]
        public void IdentifierAttributes_AddUserAndTenantWithoutPrefixAndSkipEmptyOnes()
        {
            TelemetryTransactionService.Instance.AddUserIdentifierAttribute("user-7");
            TelemetryTransactionService.Instance.AddTenantIdentifierAttribute("tenant-1");
            TelemetryTransactionService.Instance.AddIdentifierAttributes("user-8", "");
            TelemetryTransactionService.Instance.AddIdentifierAttributes(null, "tenant-2");
            TelemetryTransactionService.Instance.AddUserIdentifierAttribute("");
            TelemetryTransactionService.Instance.AddTenantIdentifierAttribute(null);

            // Identifier attributes keep the fixed names enduser.id and tenant.id with no prefix,
            // and null or empty values are skipped. So ("user-8", "") adds only the user and
            // (null, "tenant-2") only the tenant. The last two calls add nothing, which leaves
            // four calls.
            AssertCalls(
                new AgentCall("AddCustomAttribute", new object[] { "enduser.id", "user-7" }),
                new AgentCall("AddCustomAttribute", new object[] { "tenant.id", "tenant-1" }),
                new AgentCall("AddCustomAttribute", new object[] { "enduser.id", "user-8" }),
                new AgentCall("AddCustomAttribute", new object[] { "tenant.id", "tenant-2" }));
        }

        [Fact]
        public void AddClientErrorAttribute_FlagsClientError()
        {
            TelemetryTransactionService.Instance.AddClientErrorAttribute(true);

            AssertCalls(new AgentCall("AddCustomAttribute", new object[] { "error.client", true }));
        }

        [Fact]
        public void IgnoreTransaction_IgnoresApdexAndTransaction()
        {
            TelemetryTransactionService.Instance.IgnoreTransaction();

            // Both parameterless agent methods are called, IgnoreApdex first.
            AssertCalls(new AgentCall("IgnoreApdex", new object[0]), new AgentCall("IgnoreTransaction", new object[0]));
        }

        [Fact]
        public void KillSwitchVariables_SwitchEachServiceOffWithoutValidation()
        {
            // Each lambda builds its service while the kill switch variable is set and passes an
            // invalid name. The test only passes if no exception is thrown and no call is
            // recorded.
            var services = new (string Variable, Action BuildAndCall)[]
            {
                (EnvironmentVariables.GlobalEventsKillswitch, () => new TelemetryEventService().AddEvent("bad name", "bad name", 1)),
                (EnvironmentVariables.GlobalMetricsKillswitch, () => new TelemetryMetricService().AddRecord("bad name", "x", 1f)),
                (EnvironmentVariables.GlobalTransactionsKillswitch, () => new TelemetryTransactionService().AddTransactionAttribute("bad name", 1)),
            };

            foreach (var (variable, buildAndCall) in services)
            {
                Environment.SetEnvironmentVariable(variable, "true");
                try
                {
                    buildAndCall();
                }
                finally
                {
                    // The variable is cleared even if the call throws, so later tests run with the
                    // switch off.
                    Environment.SetEnvironmentVariable(variable, null);
                }
            }

            AssertCalls();
        }

        [Fact]
        public void EnableCollectionFalse_MakesEveryCallDoNothing()
        {
            // Every call below uses names or values that would otherwise be rejected. With
            // collection disabled, none throws and none reaches the agent.
            var events = new TelemetryEventService(enableCollection: false);
            var metrics = new TelemetryMetricService(enableCollection: false);
            var transactions = new TelemetryTransactionService(enableCollection: false);

            events.AddEvent("bad name", new List<KeyValuePair<string, object>> { Attribute(null, 1) });
            events.AddEvent("bad name", Attribute("bad name", 1));
            events.AddEvent("bad name", "bad name", 1);
            metrics.AddRecord("bad name", "x", 1f);
            metrics.IncrementCounter("bad name", "x");
            transactions.AddTransactionAttribute("bad name", 1);
            transactions.AddTransactionAttributes(Attribute("bad name", 1));
            transactions.AddUserIdentifierAttribute("user-7");
            transactions.AddTenantIdentifierAttribute("tenant-1");
            transactions.AddIdentifierAttributes("user-7", "tenant-1");
            transactions.AddClientErrorAttribute(true);
            transactions.IgnoreTransaction();

            AssertCalls();
        }

        [Fact]
        public void AddEvent_RejectsInvalidEventName()
        {
            // Nothing is recorded because validation fails before the agent call.
            Assert.Throws<ArgumentException>(() => TelemetryEventService.Instance.AddEvent("Order Placed", "orderId", 1));

            AssertCalls();
        }

        [Fact]
        public void AddEvent_RejectsMoreThan255Attributes()
        {
            // Range(0, 256) builds 256 attributes, one more than the allowed 255.
            var attributes = Enumerable.Range(0, 256).Select(index => Attribute("a" + index, index)).ToList();

            Assert.Throws<ArgumentException>(() => TelemetryEventService.Instance.AddEvent("OrderPlaced", attributes));

            AssertCalls();
        }

        [Fact]
        public void AddEvent_RejectsNullTooLongOrInvalidAttributeName()
        {
            // A null attribute name must throw exactly ArgumentNullException, a 256-character name
            // is one too long, and the hyphen in "order-id" is not accepted.
            Assert.Throws<ArgumentNullException>(() => TelemetryEventService.Instance.AddEvent("OrderPlaced", null, 1));
            Assert.Throws<ArgumentException>(() => TelemetryEventService.Instance.AddEvent("OrderPlaced", new string('a', 256), 1));
            Assert.Throws<ArgumentException>(() => TelemetryEventService.Instance.AddEvent("OrderPlaced", "order-id", 1));

            AssertCalls();
        }

        [Fact]
        public void MetricService_RejectsInvalidMetricName()
        {
            // Both the category and the metric name are validated: the space in "Check out" fails,
            // as does the hyphen in "Orders-Total".
            Assert.Throws<ArgumentException>(() => TelemetryMetricService.Instance.AddRecord("Check out", "Duration", 1f));
            Assert.Throws<ArgumentException>(() => TelemetryMetricService.Instance.IncrementCounter("Checkout", "Orders-Total"));

            AssertCalls();
        }

        [Fact]
        public void AddTransactionAttribute_RejectsInvalidAttributeName()
        {
            // Transaction attribute names are validated too, so the space in "Cart Items" is
            // rejected.
            Assert.Throws<ArgumentException>(() => TelemetryTransactionService.Instance.AddTransactionAttribute("Cart Items", 3));

            AssertCalls();
        }
    }
}
