/*
 * Binds the driver-package operations to DIFxAPI64.dll through platform invoke; ServiceImpl picks
 * it for AMD64, for IA64 and for any unrecognised native architecture. The imports match the
 * 32-bit class in every signature and differ only in the library name. Each override just forwards
 * to its import and returns the native status code.
 */
using System;
using System.Text;
using System.Runtime.InteropServices;

namespace IXVEVO.ServiceMarshaller.CSI
{
    public class DifxAPIMarshaller64 : DifxAPIMarshallerBase
    {
        /// <summary>
        /// The destination path buffer is the StringBuilder's capacity. The native side fills it
        /// and sets pNumOfChars, which the base class uses to grow the buffer and retry on an
        /// insufficient-buffer result.
        /// </summary>
        [DllImport("DIFxAPI64.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DriverPackageGetPath([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, 
                                                         [Out, In, MarshalAs(UnmanagedType.LPTStr)]StringBuilder pDestInfPath, 
                                                         out int pNumOfChars);
        [DllImport("DIFxAPI64.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DriverPackagePreinstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags);

        [DllImport("DIFxAPI64.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DriverPackageInstall(
            [MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr pInstallerInfo, out bool pNeedReboot);

        /// <summary>
        /// pInstallerInfo points at an unmanaged INSTALLERINFO that the base class allocates and
        /// frees around this call, and pNeedReboot comes back through default bool marshalling as a
        /// native BOOL.
        /// </summary>
        [DllImport("DIFxAPI64.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern int DriverPackageUninstall(
            [MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr pInstallerInfo, out bool pNeedReboot);

        [DllImport("DIFxAPI64.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern void SetDifxLogCallback(DIFLOGCALLBACK LogCallback, IntPtr CallbackContext);

        public DifxAPIMarshaller64(ILogger logger) : base(logger){}

        override protected int Preinstall(string infFile, Int32 flags)
        {
            return DriverPackagePreinstall(infFile, flags);
        }

        override protected int Install(string infFile, int flags, IntPtr ptrInstallerInfo, out bool fNeedReboot)
        {
            return DriverPackageInstall(infFile, flags, ptrInstallerInfo, out fNeedReboot);
        }

        override protected int Uninstall(string infFile, int flags, IntPtr ptrInstallerInfo, out bool fNeedReboot)
        {
            return DriverPackageUninstall(infFile, flags, ptrInstallerInfo, out fNeedReboot);
        }

        override protected int GetPath(string infFile, StringBuilder infDriverStorePath, out int infDriverStorePathLength)
        {
            return DriverPackageGetPath(infFile, infDriverStorePath, out infDriverStorePathLength);
        }
    }
}
