/*
 * Records custom events through the New Relic agent API. Every AddEvent overload funnels into
 * AddEventInternal, which returns at once when collection is off. Otherwise it prefixes the name,
 * checks the full name and then the attribute count and names, and only then records the event, so
 * invalid input throws before anything is sent. Whether collection is on is fixed at construction
 * from the flag and the events kill-switch variable.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using Melnotro.Core.Diagnostics.Telemetry.Helpers;
using Melnotro.Core.Diagnostics.Telemetry.Models.Constants;

namespace Melnotro.Core.Diagnostics.Telemetry.Services
{
    public interface ITelemetryEventService
    {
        void AddEvent(string name, ICollection<KeyValuePair<string, object>> attributes);
        void AddEvent(string name, params KeyValuePair<string, object>[] attributes);
        void AddEvent(string name, string attributeName, int attributeValue);
    }

    public class TelemetryEventService : ITelemetryEventService
    {
        private const int AttributeMaxCountPerEvent = 255;

        public const string EventNamePrefix = "Melnotro:";

        /// <summary>
        /// Unlike attribute names, event names may not contain dots. The prefix itself matches, so
        /// the caller's part decides: "Order:Placed" passes, "order.placed" throws, and an empty
        /// name still passes as "Melnotro:".
        /// </summary>
        private static readonly Regex eventNameSymbolsRegex = new Regex("^[\\w:]+$", RegexOptions.Compiled);

        private readonly bool isEnabled;

        private readonly AttributeNameValidator attributeNameValidator;

        /// <summary>
        /// The shared instance is built on first access to Instance, so the kill-switch variable is
        /// read at that moment, not at startup.
        /// </summary>
        private static readonly Lazy<TelemetryEventService> lazyInstance = new Lazy<TelemetryEventService>(() => new TelemetryEventService(enableCollection: true));
        public static ITelemetryEventService Instance => lazyInstance.Value;

        public TelemetryEventService() : this(enableCollection: true)
        {
        }

        public TelemetryEventService(bool enableCollection)
        {
            // Only blankness is tested, so even "0" or "false" disables collection. The variable
            // is read once, so later changes do not affect an existing instance.
            isEnabled = enableCollection && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvironmentVariables.GlobalEventsKillswitch));
            attributeNameValidator = new AttributeNameValidator();
        }

        public void AddEvent(string name, ICollection<KeyValuePair<string, object>> attributes)
        {
            AddEventInternal(name, attributes);
        }

        public void AddEvent(string name, params KeyValuePair<string, object>[] attributes)
        {
            AddEventInternal(name, attributes);
        }

        public void AddEvent(string name, string attributeName, int attributeValue)
        {
            // The int is boxed into a one-element array, so it goes through the same prefixing and
            // validation as the other overloads.
            var attributes = new KeyValuePair<string, object>[] { new KeyValuePair<string, object>(attributeName, attributeValue) };
            AddEvent(name, attributes);
        }

        private void AddEventInternal(string name, ICollection<KeyValuePair<string, object>> attributes)
        {
            // Returning before validation means invalid names or attribute sets never throw while
            // collection is disabled.
            if (!isEnabled)
            {
                return;
            }

            var finalEventName = EventNamePrefix + name;

            ValidateEventName(finalEventName);
            ValidateAttributes(attributes);

            NewRelic.Api.Agent.NewRelic.RecordCustomEvent(finalEventName, attributes);
        }

        private static void ValidateEventName(string name)
        {
            if (!eventNameSymbolsRegex.IsMatch(name))
            {
                throw new ArgumentException($"Event name {name} is not valid. It must have the following format: {eventNameSymbolsRegex}");
            }
        }

        private void ValidateAttributes(ICollection<KeyValuePair<string, object>> attributes)
        {
            // The count is checked before any name, so 256 attributes throw even if every name is
            // valid; 255 is allowed.
            if (attributes.Count > AttributeMaxCountPerEvent)
            {
                throw new ArgumentException($"Too many attributes. Must be no more than {AttributeMaxCountPerEvent} per event.");
            }

            foreach (var attribute in attributes)
            {
                ValidateAttributeName(attribute.Key);
            }
        }

        private void ValidateAttributeName(string name)
        {
            attributeNameValidator.Validate(name);
        }
    }
}
