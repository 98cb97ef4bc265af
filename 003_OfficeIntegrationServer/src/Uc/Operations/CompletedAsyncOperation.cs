/*
 * Represents an operation that has already finished with a fixed status code: it reports
 * completed, not cancelable, and succeeded only when the code equals Succeeded.
 */
using System.Runtime.InteropServices;
using Microsoft.Office.Uc;

namespace OfficeIntegrationServer.Uc.Operations
{
    [ComVisible(true)]
    public class CompletedAsyncOperation : AsynchronousOperation, IAsynchronousOperation
    {
        internal CompletedAsyncOperation(OperationStatusCode resultCode)
        {
            // Stored as int because the COM interface exposes StatusCode as int. IsSucceeded
            // compares it against Succeeded.
            StatusCode = (int) resultCode;
        }

        /// <summary>
        /// AsyncState, DiagnosticCode and CancelOperation throw, so callers can only read the
        /// status.
        /// </summary>
        public object AsyncState => throw new LoggedNotImplementedException();

        public int StatusCode { get; }

        public bool IsCompleted => true;

        public bool IsSucceeded => StatusCode == (int) OperationStatusCode.Succeeded;

        public bool IsCancelable => false;

        public int DiagnosticCode => throw new LoggedNotImplementedException();

        public void CancelOperation()
        {
            throw new LoggedNotImplementedException();
        }
    }
}
