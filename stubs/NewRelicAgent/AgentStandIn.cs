// Stand-in for the New Relic .NET agent, which is not available here. The real agent's profiler rewrites
// the methods of NewRelic.Api.Agent and ships what they receive to New Relic; this stand-in only patches
// the same methods in-process and keeps each call it receives. Used by the example and the tests only:
// an application in production runs with the real agent instead.
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace NewRelicAgent
{
    public sealed record AgentCall(string Method, object[] Arguments);

    public static class AgentStandIn
    {
        private static readonly string[] apiMethodNames = { "RecordCustomEvent", "RecordMetric", "IncrementCounter", "IgnoreApdex", "IgnoreTransaction" };

        private static Harmony harmony;

        public static List<AgentCall> Calls { get; } = new List<AgentCall>();

        public static void Attach()
        {
            if (harmony != null)
            {
                return;
            }

            harmony = new Harmony("NewRelicAgent.StandIn");
            var keepCall = new HarmonyMethod(typeof(AgentStandIn), nameof(KeepCall));

            foreach (var name in apiMethodNames)
            {
                harmony.Patch(AccessTools.Method(typeof(NewRelic.Api.Agent.NewRelic), name), prefix: keepCall);
            }

            harmony.Patch(AccessTools.Method("NewRelic.Api.Agent.NoOpTransaction:AddCustomAttribute", new[] { typeof(string), typeof(object) }), prefix: keepCall);
        }

        private static void KeepCall(MethodBase __originalMethod, object[] __args)
        {
            Calls.Add(new AgentCall(__originalMethod.Name, __args));
        }
    }
}
