/*
 * Tuning values for the communicator state monitor. The defaults are a 10-second ping interval, a
 * 10-second connection timeout and two failed checks before the communicator is reported down.
 */
using System;

namespace OfficeIntegrationServer.StateMonitoring.Communicator
{
	public class CommunicatorStateMonitorConfiguration
	{
		public TimeSpan CommunicatorPingInterval { get; set; } = TimeSpan.FromSeconds(10);

		public TimeSpan ConnectionEstablishTimeout { get; set; } = TimeSpan.FromSeconds(10);

		public int CommunicatorHealthCheckFailsRequiredToAcceptNonReachable { get; set; } = 2;
    }
}
