/*
 * Records custom metrics and counters through the New Relic agent API under a shared category
 * prefix. Both public methods return at once when collection is off. Otherwise BuildMetricName
 * joins the prefix, category and name with a slash and validates the result, throwing before
 * anything reaches the agent. Whether collection is on is fixed at construction from the flag and
 * the metrics kill-switch variable.
 */
using System;
using System.Text.RegularExpressions;
using Melnotro.Core.Diagnostics.Telemetry.Models.Constants;

namespace Melnotro.Core.Diagnostics.Telemetry.Services
{
    public interface ITelemetryMetricService
    {
        void AddRecord(string category, string name, float value);
        void IncrementCounter(string category, string name);
    }

    public class TelemetryMetricService : ITelemetryMetricService
    {
        public const string CategoryPrefix = "Custom/Melnotro.";

        /// <summary>
        /// Slashes and dots are allowed here because the built name uses them as separators; a
        /// space or hyphen in the category or name throws.
        /// </summary>
        private static readonly Regex metricNameSymbolsRegex = new Regex("^[\\w:\\./]+$", RegexOptions.Compiled);

        private readonly bool isEnabled;

        private static readonly Lazy<TelemetryMetricService> lazyInstance = new Lazy<TelemetryMetricService>(() => new TelemetryMetricService(enableCollection: true));
        public static ITelemetryMetricService Instance => lazyInstance.Value;

        public TelemetryMetricService() : this(enableCollection: true)
        {
        }

        public TelemetryMetricService(bool enableCollection)
        {
            // Same rule as the other services: any non-blank value in the metrics variable
            // disables collection for this instance.
            isEnabled = enableCollection && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable(EnvironmentVariables.GlobalMetricsKillswitch));
        }

        public void AddRecord(string category, string name, float value)
        {
            if (!isEnabled)
            {
                return;
            }

            NewRelic.Api.Agent.NewRelic.RecordMetric(BuildMetricName(category, name), value);
        }

        public void IncrementCounter(string category, string name)
        {
            if (!isEnabled)
            {
                return;
            }

            NewRelic.Api.Agent.NewRelic.IncrementCounter(BuildMetricName(category, name));
        }

        private static string BuildMetricName(string category, string name)
        {
            // Category "Cache" and name "hits" give "Custom/Melnotro.Cache/hits". A null part
            // concatenates as empty, so category null gives "Custom/Melnotro./hits", which still
            // matches.
            var finalMetricName = CategoryPrefix + category + "/" + name;

            ValidateMetricName(finalMetricName);

            return finalMetricName;
        }

        private static void ValidateMetricName(string name)
        {
            if (!metricNameSymbolsRegex.IsMatch(name))
            {
                throw new ArgumentException($"Metric name {name} is not valid. It must have the following format: {metricNameSymbolsRegex}");
            }
        }
    }
}
