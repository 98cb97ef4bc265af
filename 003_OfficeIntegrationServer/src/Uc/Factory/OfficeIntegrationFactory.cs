/*
 * Implements the COM class factory that hands out the Office integration object. CreateInstance
 * refuses aggregation and any interface other than IUCOfficeIntegration, IDispatch or IUnknown,
 * then opens a Windsor scope, starts the OfficeStateMonitor, builds an OfficeIntegration from
 * container services and returns its COM interface pointer. The scope is handed to
 * OfficeIntegration, which disposes it in its finalizer. Any exception is logged and rethrown.
 */
using System;
using System.Runtime.InteropServices;
using Castle.Core;
using Castle.MicroKernel.Lifestyle;
using Castle.Windsor;
using NLog;
using OfficeIntegration.Common.Messaging;
using OfficeIntegrationServer.StateMonitoring.Office;
using OfficeIntegrationServer.Uc.Automation;
using OfficeIntegrationServer.Uc.Client;

namespace OfficeIntegrationServer.Uc.Factory
{
    public class OfficeIntegrationFactory : IClassFactory
    {
        private readonly IWindsorContainer dependencyContainer;
        private static readonly Logger logger = NLog.LogManager.GetCurrentClassLogger();

        public OfficeIntegrationFactory(IWindsorContainer dependencyContainer)
        {
            this.dependencyContainer = dependencyContainer;
        }

        public int CreateInstance(IntPtr pUnkOuter, ref Guid riid, out IntPtr ppvObject)
        {
            try
            {
                GC.Collect();

                //pUnkOuter should always be null: aggregation of objects is not supported
                if (pUnkOuter != IntPtr.Zero)
                    Marshal.ThrowExceptionForHR(unchecked((int) 0x80040110));

                //See for the right to marshal is requested:
                //https://blogs.msdn.microsoft.com/oldnewthing/20181130-00/?p=100335/
                if (riid != typeof(Microsoft.Office.Uc.IUCOfficeIntegration).GUID //Requested IUCOfficeIntegration?
                    && riid != new Guid("00020400-0000-0000-C000-000000000046") //Requested IDispatch?
                    && riid != new Guid("00000000-0000-0000-C000-000000000046")) //Requested IUnknown?
                {
                    Marshal.ThrowExceptionForHR(unchecked((int) 0x80004002));
                    ppvObject = IntPtr.Zero;
                }
                else
                {
                    // Not disposed here: ownership passes to the OfficeIntegration built below.
                    IDisposable scope = dependencyContainer.BeginScope();
                    
                    // Start monitoring office before IUCOfficeIntegration Instance is returned
                    var officeMonitor = dependencyContainer.Resolve<OfficeStateMonitor>();
                    officeMonitor.Start();

                    var integration = new OfficeIntegration(
                        dependencyContainer.Resolve<IClientFactory>(),
                        dependencyContainer.Resolve<IAutomationFactory>(),
                        
                        // Singletons
                        dependencyContainer.Resolve<MessageBus>(),
                        
                        scope); 
                    
                    // The pointer is always for the UCOfficeIntegration interface, whichever of
                    // the three accepted IIDs was requested.
                    ppvObject = Marshal.GetComInterfaceForObject(integration, typeof (Microsoft.Office.Uc.UCOfficeIntegration));
                }

                return 0; //S_OK
            }
            catch (Exception e)
            {
                logger.Error(e, "Error creating Office Integration instance.");
                // Rethrown after logging so the failure still reaches the COM caller as an error
                // result.
                throw;
            }
        }

        public int LockServer(bool fLock)
        {
            // Returns success without counting locks.
            return 0;
        }
    }
}
