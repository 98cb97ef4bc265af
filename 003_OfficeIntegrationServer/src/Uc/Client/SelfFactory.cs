/*
 * Resolves the current user's contact through IOfficeContactManager.Me and wraps it in an
 * OfficeSelf. Each Create call queries the contact manager again, and nothing is cached here.
 */
using System;
using NLog;
using OfficeIntegrationServer.Uc.Client.Exceptions;
using OfficeIntegrationServer.Uc.Contact;

namespace OfficeIntegrationServer.Uc.Client
{
    internal class SelfFactory : ISelfFactory
    {
        private static readonly ILogger logger = NLog.LogManager.GetCurrentClassLogger();
        private readonly IOfficeContactManager contactManager;

        public SelfFactory(IOfficeContactManager contactManager)
        {
            this.contactManager = contactManager;
        }

        public OfficeSelf Create()
        {
            var me = GetMe();
            return new OfficeSelf(me);
        }

        private OfficeContact GetMe()
        {
            logger.Info("Building self contact.");
            try
            {
                var me = contactManager.Me();
                logger.Info($"Self recognized as {me.Uri}.");
                return me;
            }
            catch (Exception e)
            {
                logger.Error(e, "Error getting me.");
                // Any failure is logged, then rethrown as CantGetMeException with the original as
                // its inner exception. OfficeClient.SignIn catches it and reports a Failed
                // operation.
                throw new CantGetMeException(e);
            }
        }
    }
}
