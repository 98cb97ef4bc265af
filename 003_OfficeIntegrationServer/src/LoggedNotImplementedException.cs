using System;
using System.Runtime.CompilerServices;
using NLog;

namespace OfficeIntegrationServer
{
    /// <summary>
    /// Thrown for a member Office may call that this server does not implement; the call is
    /// logged with the member's name when the exception is made.
    /// </summary>
    public class LoggedNotImplementedException : NotImplementedException
    {
        public LoggedNotImplementedException(object source = null, [CallerMemberName] string memberName = null)
            : base($"{memberName} is not implemented.")
        {
            logger.Warn($"Not implemented member {memberName} called{(source == null ? string.Empty : " on " + source)}.");
        }

        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
    }
}
