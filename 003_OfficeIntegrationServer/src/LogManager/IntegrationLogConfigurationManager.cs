/*
 * Switches every NLog logging rule between detailed output (Trace and up) and normal output (Info
 * and up), then reconfigures existing loggers so the change takes effect at once.
 */
using JetBrains.Annotations;
using NLog;
using NLog.Config;

namespace OfficeIntegrationServer.LogManager
{
    internal class IntegrationLogConfigurationManager : IIntegrationLogConfigurationManager
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        public void SetConfiguration(bool detailedLogging)
        {
            var level = detailedLogging ? NLog.LogLevel.Trace : NLog.LogLevel.Info;

            logger.Info($"Applying log level {level}.");

            foreach (var rule in NLog.LogManager.Configuration.LoggingRules)
            {
                if (!level.Equals(NLog.LogLevel.Trace))
                {
                    // For Info, ordinal 2, this disables Trace through Debug (ordinals 0 to 1);
                    // for Trace it is skipped, since no level lies below it.
                    rule.DisableLoggingForLevels(NLog.LogLevel.Trace, NLog.LogLevel.FromOrdinal(level.Ordinal - 1));
                }

                rule.EnableLoggingForLevels(level, NLog.LogLevel.Fatal);
            }

            NLog.LogManager.ReconfigExistingLoggers();
        }
    }
}
