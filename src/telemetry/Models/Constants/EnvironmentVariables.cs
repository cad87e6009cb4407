/*
 * Names the environment variables that switch telemetry off; any non-blank value disables the
 * matching service when it is constructed.
 */
namespace Melnotro.Core.Diagnostics.Telemetry.Models.Constants
{
    public static class EnvironmentVariables
    {
        public const string GlobalEventsKillswitch = "MELNOTRO_TELEMETRY_EVENTS_DISABLE";
        public const string GlobalMetricsKillswitch = "MELNOTRO_TELEMETRY_METRICS_DISABLE";
        public const string GlobalTransactionsKillswitch = "MELNOTRO_TELEMETRY_TRANSACTIONS_DISABLE";
    }
}
