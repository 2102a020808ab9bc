/*
 * Hosts the driver-package service on a local named pipe and keeps it alive until the service
 * object's KeepRunning turns false or the caller's named event can no longer be opened. Start logs
 * some system details first, opens the host and polls every five seconds. It then closes the host
 * and returns 0. Exceptions from hosting propagate to the caller.
 */
using System;
using System.Threading;
using System.ServiceModel;

namespace IXVEVO.ServiceMarshaller.CSI
{
    public class ServiceEntry
    {
        ILogger m_logger;
        IDIFxServiceMarshaller m_difxService = null;
        public ServiceEntry(ILogger logger, IDIFxServiceMarshaller difxServiceMarshaller)
        {
            m_logger = logger;
            m_difxService = difxServiceMarshaller;
        }
        public int Start(string eventName)
        {
            LogSystemInfo();

            using (ServiceHost host = new ServiceHost(m_difxService, new Uri[] { new Uri("net.pipe://localhost") }))
            {
                host.AddServiceEndpoint(typeof(IDIFxServiceMarshaller), new NetNamedPipeBinding(), "DIFxService");
                host.Open();

	            // A shutdown request or a vanished event takes effect at the next check, up to
	            // five seconds later.
	            while(m_difxService.KeepRunning())
	            {
		            Thread.Sleep(5000);
		            if(false == CheckEvent(eventName))
		            {
			            // event is gone
			            // exit from loop
			            break;
		            }
	            }
	            host.Close();
            }
            return(0);
        }

        /// <summary>
        /// Opening and closing the handle only tests that the event exists. Any exception, such as
        /// a missing event or denied access, counts as gone and ends the host loop.
        /// </summary>
        private bool CheckEvent(string eventName)
        {
	        EventWaitHandle handle;
	        try
	        {
		        handle = EventWaitHandle.OpenExisting(eventName);
		        handle.Close();
		        return(true);
	        }
	        catch (Exception ex)
	        {
                m_logger.LogInfo("could not open existing handle: " + eventName);
                m_logger.LogInfo(ex.Message);
		        return(false);
	        }
        }

        private void LogSystemInfo()
        {
	        try
	        {
                Kernel32Marshaller k32 = new Kernel32Marshaller();
                ushort arch = k32.OSArchitecture();
                string osArchString;
                if (arch == (ushort)Kernel32Marshaller.Architecture.PROCESSOR_ARCHITECTURE_INTEL)
                {
                    osArchString = "x86";
                }
                else if (arch == (ushort)Kernel32Marshaller.Architecture.PROCESSOR_ARCHITECTURE_IA64)
                {
                    osArchString = "IPF";
                }
                else if (arch == (ushort)Kernel32Marshaller.Architecture.PROCESSOR_ARCHITECTURE_AMD64)
                {
                    osArchString = "x64";
                }
                else
                {
                    osArchString = "Unknown";
                }
                m_logger.LogInfo("OS Platform" + Environment.OSVersion.Platform.ToString());
		        m_logger.LogInfo("System.IntPtr.Size " + IntPtr.Size.ToString());
		        m_logger.LogInfo("OS Architecture " + osArchString);
                // PROCESSOR_ARCHITEW6432 is set only for a 32-bit process on a 64-bit OS, so its
                // presence marks WOW64.
                m_logger.LogInfo("Processor Architecture" + Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") + (Environment.GetEnvironmentVariable("PROCESSOR_ARCHITEW6432") == null ? " native" : " WOW64"));
                m_logger.LogInfo("User Name" + Environment.UserName);
                m_logger.LogInfo("Current Directory" + Environment.CurrentDirectory);
		        m_logger.LogInfo("System.Environment.Version" + Environment.Version.ToString());
	        }
	        catch (Exception ex)
	        {
                // Failures here are logged rather than thrown, so hosting still starts.
                m_logger.LogError("Exception: " + ex.Message);
	        }
        }
    }
}
