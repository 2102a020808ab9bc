/*
 * Exposes the driver-package calls over WCF as one shared service object. Each request goes to the
 * injected IDifxAPI, and any exception is turned into a fault. Each driver-package operation first
 * clears the logger's list and then logs, so a fault message carries only the log lines written
 * during that call. The m_keepRunning flag is shared with the host loop in ServiceEntry, which
 * polls KeepRunning and stops once ShutdownService clears it.
 */
using System;
using System.ServiceModel;

namespace IXVEVO.ServiceMarshaller.CSI
{
    /// <summary>
    /// Single instance mode lets ServiceHost be built around this existing object, so the flag that
    /// ShutdownService sets is the same one the host loop reads.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single)]
    public class DIFxServiceMarshaller : IDIFxServiceMarshaller
    {
        private IDifxAPI m_difx = null;
        private ILogger m_logger = null;
        private bool m_keepRunning = true;

        public DIFxServiceMarshaller(IDifxAPI difx, ILogger logger)
        {
            m_difx = difx;
            m_logger = logger;
            m_keepRunning = true;
        }

        public string DIFxServiceDriverPackageGetPath(string infName)
        {
	        try
            {
                m_logger.ClearErrorList();
                m_logger.LogInfo("GetPath on inf: " + infName);
                return(m_difx.DriverPackageGetPath(infName));
	        }
	        catch (Exception e)
	        {
                // ExceptionDetail carries the original exception's type and message, and GetLogs
                // appends the log lines of this call for the client.
                throw new FaultException<ExceptionDetail>(new ExceptionDetail(e), "DIFxService::DIFxServiceDriverPackageGetPath Logs:\n" + m_logger.GetLogs());
	        }
        }
        public int DIFxServiceDriverPackagePreInstall(string infName)
        {
	        try
            {
		        m_logger.ClearErrorList();
		        m_logger.LogInfo("PreInstalling inf: " + infName);
		        return(m_difx.DriverPackagePreInstall(infName));
	        }
	        catch (Exception e)
	        {
		        throw new FaultException<ExceptionDetail>(new ExceptionDetail(e), "DIFxService::DIFxServiceDriverPackagePreInstall Logs:\n" + m_logger.GetLogs());
	        }
        }
        public int DIFxServiceDriverPackageUninstall(string infName)
        {
	        try
	        {
		        m_logger.ClearErrorList();
		        m_logger.LogInfo("Uninstalling inf: " + infName);
		        return(m_difx.DriverPackageUninstall(infName));
	        }
	        catch (Exception e)
	        {
		        throw new FaultException<ExceptionDetail>(new ExceptionDetail(e), "DIFxService::DIFxServiceDriverPackageUninstall Logs:\n" + m_logger.GetLogs());
	        }
	  }

      /// <summary>
      /// Not an operation contract, so only in-process callers such as the host loop read it.
      /// </summary>
      public bool KeepRunning()
      {
          return(m_keepRunning);
      }

      // Shutdown the service
      public void ShutdownService()
      {
	    try
	    {
            m_keepRunning = false;
        }
	    catch (Exception e)
	    {
		    m_logger.LogError(e.Message);
	    }
      }

      public bool CheckStatus()
      {
          return(true);
      }

    }
}
