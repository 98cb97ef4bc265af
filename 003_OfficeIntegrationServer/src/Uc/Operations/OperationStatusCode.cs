using System.Diagnostics.CodeAnalysis;

namespace OfficeIntegrationServer.Uc.Operations
{
    /// <summary>
    /// Values fall in bands of ten: waiting 0-10, pending 20-22, completed 30-32.
    /// </summary>
    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1310:FieldNamesMustNotContainUnderscore", Justification = "Lync SDK Datatype.")]
    [SuppressMessage("StyleCop.CSharp.NamingRules", "SA1307:AccessibleFieldsMustBeginWithUpperCaseLetter", Justification = "Lync SDK.")]
    internal enum OperationStatusCode
    {
        // This operation is waiting for system resources to become available
        WaitingForResources = 0, // BEGIN_WAITING_STATUS_CODES

        // This operation has been suspended by UCMA to prevent the use of too many system resources
        Waiting = 10, // END_WAITING_STATUS_CODES

        // This operation is in progress
        InProgress = 20, // BEGIN_PENDING_STATUS_CODES

        // This operation is in the process of being paused
        Pausing = 21,

        // This operation is in the process of being canceled
        Canceling = 22, // END_PENDING_STATUS_CODES

        // This operation has succeeded
        Succeeded = 30, // BEGIN_COMPLETED_STATUS_CODES

        // This operation has failed
        Failed = 31,

        // This operation has been canceled
        Canceled = 32 // END_COMPLETED_STATUS_CODES
    }
}
