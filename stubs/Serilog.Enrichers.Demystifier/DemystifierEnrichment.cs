// Stand-in for the Serilog.Enrichers.Demystifier package, which no registry here serves: the one
// member the app calls, doing its work with the served Ben.Demystifier package.
using System.Diagnostics;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Events;

namespace Serilog
{
    public static class DemystifierEnrichment
    {
        /// <summary>
        /// Rewrites the stack trace of each logged exception in its readable, source-like form.
        /// </summary>
        public static LoggerConfiguration WithDemystifiedStackTraces(this LoggerEnrichmentConfiguration enrich)
        {
            return enrich.With(new DemystifiedStackTraceEnricher());
        }

        private sealed class DemystifiedStackTraceEnricher : ILogEventEnricher
        {
            public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
            {
                logEvent.Exception?.Demystify();
            }
        }
    }
}
