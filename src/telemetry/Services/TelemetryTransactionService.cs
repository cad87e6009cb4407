/*
 * Attaches custom attributes to the current New Relic transaction and can exclude that transaction
 * from reporting. Generic attributes receive AttributeNamePrefix and are validated one at a time.
 * The identifier and client-error helpers instead write fixed, unprefixed names directly and skip
 * validation. Every public method returns at once when collection is off, a state fixed at
 * construction from the flag and the transactions kill-switch variable.
 */
using System;
using System.Collections.Generic;
using Melnotro.Core.Diagnostics.Telemetry.Helpers;
using Melnotro.Core.Diagnostics.Telemetry.Models.Constants;

namespace Melnotro.Core.Diagnostics.Telemetry.Services
{
    public interface ITelemetryTransactionService
    {
        void IgnoreTransaction();
        void AddTransactionAttribute(string name, object value);
        void AddTransactionAttributes(params KeyValuePair<string, object>[] attributes);
        void AddUserIdentifierAttribute(string globalUserId);
        void AddTenantIdentifierAttribute(string tenantId);
        void AddIdentifierAttributes(string globalUserId, string tenantId);
        void AddClientErrorAttribute(bool isClient);
    }

    public class TelemetryTransactionService : ITelemetryTransactionService
    {
        /// <summary>
        /// Ends with a dot, which the attribute validator allows. The prefix uses 9 of the 255
        /// characters, so a caller's name may be at most 246.
        /// </summary>
        public const string AttributeNamePrefix = "Melnotro.";

        /// <summary>
        /// These fixed names are written as they stand, without the prefix and without passing
        /// through the validator.
        /// </summary>
        private const string UserIdentifierAttributeName = "enduser.id";
        private const string TenantIdentifierAttributeName = "tenant.id";
        private const string ClientErrorAttributeName = "error.client";

        private readonly bool isEnabled;

        private readonly AttributeNameValidator attributeNameValidator;

        private static readonly Lazy<TelemetryTransactionService> lazyInstance = new Lazy<TelemetryTransactionService>(() => new TelemetryTransactionService(enableCollection: true));
        /// <summary>
        /// Exposes the concrete class rather than the interface, unlike the event and metric
        /// services.
        /// </summary>
        public static TelemetryTransactionService Instance => lazyInstance.Value;

        public TelemetryTransactionService() : this(enableCollection: true)
        {
        }

        public TelemetryTransactionService(bool enableCollection)
        {
            isEnabled = enableCollection && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvironmentVariables.GlobalTransactionsKillswitch));
            attributeNameValidator = new AttributeNameValidator();
        }

        public void AddTransactionAttribute(string name, object value)
        {
            if (!isEnabled)
            {
                return;
            }

            // Wraps the pair as a one-element params array so prefixing and validation match the
            // multi-attribute path.
            AddTransactionAttributes(new KeyValuePair<string, object>(name, value));
        }

        public void AddTransactionAttributes(params KeyValuePair<string, object>[] attributes)
        {
            if (!isEnabled)
            {
                return;
            }

            // The current transaction is fetched once and reused for every attribute in the loop.
            var transaction = NewRelic.Api.Agent.NewRelic.GetAgent().CurrentTransaction;

            // Validation happens per attribute between adds: if the second name is invalid, the
            // first attribute has already been added when the exception is thrown.
            foreach (var attribute in attributes)
            {
                // "order_id" becomes "Melnotro.order_id"; a null key becomes "Melnotro.", which
                // still passes validation.
                var finalAttributeName = BuildAttributeName(attribute.Key);
                ValidateAttributeName(finalAttributeName);

                transaction.AddCustomAttribute(finalAttributeName, attribute.Value);
            }
        }

        private string BuildAttributeName(string name)
        {
            return AttributeNamePrefix + name;
        }

        private void ValidateAttributeName(string name)
        {
            attributeNameValidator.Validate(name);
        }

        public void IgnoreTransaction()
        {
            if (!isEnabled)
            {
                return;
            }

            // Both the Apdex score and the transaction itself are excluded from reporting.
            NewRelic.Api.Agent.NewRelic.IgnoreApdex();
            NewRelic.Api.Agent.NewRelic.IgnoreTransaction();
        }

        public void AddUserIdentifierAttribute(string globalUserId)
        {
            if (!isEnabled)
            {
                return;
            }

            // A null or empty id is skipped silently, so no attribute is written.
            if (string.IsNullOrEmpty(globalUserId))
            {
                return;
            }

            var transaction = NewRelic.Api.Agent.NewRelic.GetAgent().CurrentTransaction;
            transaction.AddCustomAttribute(UserIdentifierAttributeName, globalUserId);
        }

        public void AddTenantIdentifierAttribute(string tenantId)
        {
            if (!isEnabled)
            {
                return;
            }

            if (string.IsNullOrEmpty(tenantId))
            {
                return;
            }

            var transaction = NewRelic.Api.Agent.NewRelic.GetAgent().CurrentTransaction;
            transaction.AddCustomAttribute(TenantIdentifierAttributeName, tenantId);
        }

        public void AddIdentifierAttributes(string globalUserId, string tenantId)
        {
            if (!isEnabled)
            {
                return;
            }

            // The transaction is fetched even if both ids are empty; each id is then written or
            // skipped on its own.
            var transaction = NewRelic.Api.Agent.NewRelic.GetAgent().CurrentTransaction;

            if (!string.IsNullOrEmpty(globalUserId))
            {
                transaction.AddCustomAttribute(UserIdentifierAttributeName, globalUserId);
            }

            if (!string.IsNullOrEmpty(tenantId))
            {
                transaction.AddCustomAttribute(TenantIdentifierAttributeName, tenantId);
            }
        }

        public void AddClientErrorAttribute(bool isClient)
        {
            if (!isEnabled)
            {
                return;
            }

            var transaction = NewRelic.Api.Agent.NewRelic.GetAgent().CurrentTransaction;
            // The value is written for both true and false, so a false result is recorded too, not
            // omitted.
            transaction.AddCustomAttribute(ClientErrorAttributeName, isClient);
        }
    }
}
