/*
 * Wraps the failure that stopped the self contact being resolved, keeping it as the inner
 * exception.
 */
using System;

namespace OfficeIntegrationServer.Uc.Client.Exceptions
{
    public class CantGetMeException : Exception
    {
        public CantGetMeException(Exception innerException) : base("Cant get self contact.", innerException)
        {
        }
    }
}
