/*
 * Holds the shared logic for driving the DIFx driver-package API. Each public method picks fixed
 * flags, calls an abstract hook that a subclass binds to the 32- or 64-bit library, logs the
 * status code as system message text, and returns that code. Uninstall builds an unmanaged
 * INSTALLERINFO block that lives only for the native call. GetPath starts with a fixed buffer and
 * retries once with the size the native call reports.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace IXVEVO.ServiceMarshaller.CSI
{
    public abstract class DifxAPIMarshallerBase : IDifxAPI
    {
        /// <summary>
        /// Flag values are bits combined with OR; for example SILENT | DELETE_FILES is 0x02 | 0x20
        /// = 0x22.
        /// </summary>
        protected const int ERROR_SUCCESS                 = 0;
        protected const int DRIVER_PACKAGE_DEFAULT        = 0;
        protected const int DRIVER_PACKAGE_REPAIR         = 0x00000001;
        protected const int DRIVER_PACKAGE_SILENT         = 0x00000002;
        protected const int DRIVER_PACKAGE_FORCE          = 0x00000004;
        protected const int DRIVER_PACKAGE_ONLY_IF_DEVICE_PRESENT  = 0x00000008;
        protected const int DRIVER_PACKAGE_LEGACY_MODE    = 0x00000010;
        protected const int DRIVER_PACKAGE_DELETE_FILES   = 0x00000020;

        protected enum DIFXAPI_LOG
        {
            DIFXAPI_SUCCESS = 0,
            DIFXAPI_INFO,
            DIFXAPI_WARNING,
            DIFXAPI_ERROR
        }

        /// <summary>
        /// Sequential layout with LPTStr fields lets StructureToPtr write four native string
        /// pointers in this order.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        protected struct INSTALLERINFO
        {
            [MarshalAs(UnmanagedType.LPTStr)] public string pApplicationId;
            [MarshalAs(UnmanagedType.LPTStr)] public string pDisplayName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pProductName;
            [MarshalAs(UnmanagedType.LPTStr)] public string pMfgName;
        }

        protected delegate void DIFLOGCALLBACK(
            DIFXAPI_LOG EventType, 
            Int32 ErrorCode,
            [MarshalAs(UnmanagedType.LPTStr)]string EventDescription, 
            IntPtr CallbackContext);

        protected ILogger m_logger = null;

        protected abstract int Preinstall(string fileName, Int32 flags);
        protected abstract int Install(string infFile, int flags, IntPtr ptrInstallerInfo, out bool fNeedReboot);
        protected abstract int Uninstall(string infFile, int flags, IntPtr ptrInstallerInfo, out bool fNeedReboot);
        protected abstract int GetPath(string infFile, StringBuilder infDriverStorePath, out int infDriverStorePathLength);

        public DifxAPIMarshallerBase(ILogger logger)
        {
            m_logger = logger;
            // m_logger is used at once, so a null logger makes the constructor throw.
            m_logger.LogInfo("Constructor called.");
        }
        public int DriverPackagePreInstall(string infFile)
        {
            int flags = DRIVER_PACKAGE_SILENT;

            m_logger.LogInfo("Calling DIFxAPI.DriverPackagePreInstall. INF File: " + infFile + ", Flags = " + flags);
            int ret = Preinstall(infFile, flags);

            // Win32Exception is built only to look up the system message text for the code; it is
            // never thrown.
            Win32Exception e = new Win32Exception(ret);
            m_logger.LogInfo("DIFxAPI.DriverPackagePreInstall returned " + e.Message);

            return(ret);
        }

        public int DriverPackageUninstall(string infFile)
        {
            // Sets the SILENT and DELETE_FILES bits: 0x02 | 0x20 = 0x22.
            int flags = DRIVER_PACKAGE_SILENT | DRIVER_PACKAGE_DELETE_FILES;

            INSTALLERINFO info = new INSTALLERINFO();
            info.pApplicationId = "{4d36e972-e325-11ce-bfc1-08002be10319}";
            info.pDisplayName = "My Package";
            info.pProductName = "My Package";
            info.pMfgName = "Myself";

            // The block is sized from the struct's marshalled size. StructureToPtr fills it with
            // fDeleteOld false because the memory is new. It is freed only after Uninstall
            // returns, so the native call can read it for the whole call.
            IntPtr ptrInstallerInfo = Marshal.AllocHGlobal(Marshal.SizeOf(info));
            Marshal.StructureToPtr(info, ptrInstallerInfo, false);

            bool fNeedReboot = true;
            int ret = Uninstall(infFile, flags, ptrInstallerInfo, out fNeedReboot);

            Win32Exception e = new Win32Exception(ret);
            m_logger.LogInfo("DriverPackageUnInstall returned " + e.Message);

            Marshal.FreeHGlobal(ptrInstallerInfo);

            return(ret);
        }

        public string DriverPackageGetPath(string infFile)
        {
            m_logger.LogInfo("Calling DIFxAPI.DriverPackageGetPath. INF File: " + infFile);
            // 512 starts as the buffer capacity; the out argument then replaces it with the
            // character count the native call reports.
            int destBufferMaxSize = 512;
            StringBuilder destInfFilePath = new StringBuilder(destBufferMaxSize);

            int ret = GetPath(infFile, destInfFilePath, out destBufferMaxSize);
            // Result 122 is the insufficient-buffer case. For example, a reported size of 700 sets
            // Length to 700, which grows the buffer, and GetPath runs once more.
            if (ret == 122)
            {
                m_logger.LogInfo("DIFxAPI.DriverPackageGetPath returned insufficient buffer: " + destBufferMaxSize);
                destInfFilePath.Length = destBufferMaxSize;
                ret = GetPath(infFile, destInfFilePath, out destBufferMaxSize);
            }

            switch(ret)
            {
                case 122:
                    m_logger.LogError("DIFxAPI.DriverPackageGetPath returned insufficient buffer a second time: " + destBufferMaxSize);
                    break;
                case ERROR_SUCCESS:
                    m_logger.LogInfo("DIFxAPI.DriverPackageGetPath returning " + destInfFilePath);
                    break;
                default:
                    m_logger.LogWarning("DIFxAPI.DriverPackageGetPath unrecognized errorcode returned: " + ret);
                    m_logger.LogWarning("DIFxAPI.DriverPackageGetPath unrecognized errorstring returned: " + (new Win32Exception(ret)).Message);
                    break;
            }

            // The buffer's text is returned whatever the result code, so a failed lookup yields
            // whatever text is left in the buffer, and the code appears only in the logs.
            return(destInfFilePath.ToString().Trim());
        }

    }
}
