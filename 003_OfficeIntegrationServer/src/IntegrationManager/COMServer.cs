/*
 * Makes the office integration factory reachable from other processes through COM. Start registers
 * the factory as the class object for the OfficeIntegration type's GUID and keeps the returned
 * cookie. Stop, which the finalizer also runs, revokes that registration.
 */
using System;
using System.Security.Principal;
using Microsoft.Office;
using Microsoft.Win32;

using OfficeIntegrationServer.Uc.Factory;

namespace OfficeIntegrationServer.IntegrationManager
{
    public class COMServer
    {
        private readonly OfficeIntegrationFactory factory;
        /// <summary>
        /// Zero means nothing is registered; Stop checks it, so repeated calls revoke only once.
        /// </summary>
        private uint cookieIntegrationObject = 0;

        public COMServer(OfficeIntegrationFactory factory)
        {
            this.factory = factory;
        }

        ~COMServer()
        {
            this.Stop();
        }

        public void Start()
        {
            var integrationObjectId = typeof(Uc.OfficeIntegration).GUID;

            var rs = Native.CoRegisterClassObject(
                ref integrationObjectId,
                this.factory,
                Native.CLSCTX.LOCAL_SERVER,
                Native.REGCLS.MULTIPLEUSE,
                out this.cookieIntegrationObject);

            // Any nonzero result code becomes an exception that carries the code in hex.
            if (rs != 0)
                throw new ApplicationException("CoRegisterClassObject failed: 0x" + rs.ToString("X"));
        }

        public void Stop()
        {
            if (this.cookieIntegrationObject != 0)
            {
                Native.CoRevokeClassObject(this.cookieIntegrationObject);
                this.cookieIntegrationObject = 0;
            }
        }
    }
}
