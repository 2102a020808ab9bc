/*
 * Builds the service from the command line and runs it. ServiceImpl picks the event name and
 * queries the native architecture to choose the 32- or 64-bit DIFx binding. It wires that binding
 * into the service object and hands the object to ServiceEntry, whose exit code Main returns.
 */
using System;

namespace IXVEVO.ServiceMarshaller.CSI
{
    public class ServiceImpl
    {
        private ILogger m_logger = null;
        private string m_eventName;

        public ServiceImpl(ILogger logger, string [] args)
        {
            m_logger = logger;
            string eventName = "jalrevioInstaller";
            // Exactly one argument replaces the default name; no arguments or several keep it.
            if(args.Length == 1)
            {
                eventName = args[0];
            }
            // On major version 6 and above, the name moves to the Global namespace, so an argument
            // of X becomes Global\X.
            if(Environment.OSVersion.Version.Major >= 6)
            {
                eventName = @"Global\" + eventName;
            }
            m_logger.LogInfo("EventName= " + eventName);

            m_eventName = eventName;
        }
        public int Start()
        {
            // Start up service
            Kernel32Marshaller k32 = new Kernel32Marshaller();
            IDIFxServiceMarshaller difxService = new DIFxServiceMarshaller(GetDifxAPIMarshaller(k32.OSArchitecture()), m_logger);
            ServiceEntry serviceEntry = new ServiceEntry(m_logger, difxService);
            return serviceEntry.Start(m_eventName);
        }

        private DifxAPIMarshallerBase GetDifxAPIMarshaller(ushort osType)
        {
            switch (osType)
            {
                case (ushort)Kernel32Marshaller.Architecture.PROCESSOR_ARCHITECTURE_INTEL:
                    return new DifxAPIMarshaller32(m_logger);
                case (ushort)Kernel32Marshaller.Architecture.PROCESSOR_ARCHITECTURE_AMD64:  
                    return new DifxAPIMarshaller64(m_logger);
                case (ushort)Kernel32Marshaller.Architecture.PROCESSOR_ARCHITECTURE_IA64:
                // IA64 and any unrecognised value share the 64-bit library.
                default:
                    return new DifxAPIMarshaller64(m_logger);
            }
        }
    }

    class ServiceMain
    {
        public static int Main(string [] args)
        {
	        try
	        {
		        ILogger logger = new Logger();
		        ServiceImpl serviceImpl = new ServiceImpl(logger, args);
		        return(serviceImpl.Start());
	        }
	        catch(Exception e)
	        {
                // A new logger is created because the first one is scoped to the try block; any
                // failure gives exit code -1.
                ILogger logger = new Logger();
                logger.LogError("EXCEPTION: " + e.Message);
		        return(-1);
	        }
        }
    }
}
