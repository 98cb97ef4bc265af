/*
 * Runs one command of the integration server manager, chosen by the first command-line argument,
 * and turns the outcome into the process exit code. Main looks the argument up in Commands,
 * creates a new manager and calls the command. Failures about Office or the communicator get their
 * own codes, anything else gets UnknownError, and each is logged.
 */
namespace OfficeIntegrationServer
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    using NLog;

    using OfficeIntegrationServer.IntegrationManager;
    using OfficeIntegrationServer.IntegrationManager.Exceptions;

    /// <summary>
    /// The start: maps the command line to the manager's commands. No argument, or -Embedding as
    /// COM passes it to a local server, runs the server.
    /// </summary>
    internal static class Program
    {
        public static int Main(string[] args)
        {
            // Only the first argument is used; with no arguments the server runs as if COM had
            // started it.
            var argument = args.FirstOrDefault() ?? "-Embedding";
            // Lookup ignores case, so /INSTALL works too. An unknown argument is logged and no
            // manager is created.
            if (!Commands.TryGetValue(argument, out var command))
            {
                logger.Error($"Unknown argument {argument}.");
                return ExitCodes.InvalidArgument;
            }

            try
            {
                command(new OfficeIntegrationServerManager());
                return ExitCodes.Success;
            }
            catch (OfficeNotFoundException e)
            {
                logger.Error(e, "Office not found.");
                return ExitCodes.OfficeNotInstalled;
            }
            catch (CommunicatorDownDetectedException e)
            {
                logger.Error(e, "Communicator down.");
                return ExitCodes.CommunicatorDown;
            }
            catch (Exception e)
            {
                // Any other failure, including one thrown while the manager is created, is logged
                // with the argument and reported as UnknownError.
                logger.Error(e, $"Command {argument} failed.");
                return ExitCodes.UnknownError;
            }
        }

        #region Private fields

        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Both -Embedding and /Embedding run the server; /state writes the manager's installation
        /// state to standard output.
        /// </summary>
        private static readonly Dictionary<string, Action<OfficeIntegrationServerManager>> Commands =
            new Dictionary<string, Action<OfficeIntegrationServerManager>>(StringComparer.OrdinalIgnoreCase)
            {
                { "/install", manager => manager.Install() },
                { "/installCurrentUser", manager => manager.InstallCurrentUserOnly() },
                { "/installAllUsers", manager => manager.InstallAllUsersPartOnly() },
                { "/uninstall", manager => manager.Uninstall() },
                { "/uninstallCurrentUser", manager => manager.UninstallForCurrentUser() },
                { "/suspend", manager => manager.Suspend() },
                { "/state", manager => Console.WriteLine(manager.GetIntegrationInstallationState()) },
                { "-Embedding", manager => manager.Run() },
                { "/Embedding", manager => manager.Run() },
            };

        #endregion
    }
}
