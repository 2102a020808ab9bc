/*
 * Reports the machine's native processor architecture by calling GetNativeSystemInfo and returning
 * the architecture field as a raw ushort, which callers compare against the Architecture values.
 */
using System;
using System.Runtime.InteropServices;

namespace IXVEVO.ServiceMarshaller.CSI
{
    public class Kernel32Marshaller : IKernel32
    {
        public enum Architecture : ushort
        {
            PROCESSOR_ARCHITECTURE_INTEL = 0,
            PROCESSOR_ARCHITECTURE_IA64 = 6,
            PROCESSOR_ARCHITECTURE_AMD64 = 9,
            PROCESSOR_ARCHITECTURE_UNKNOWN = 0xFFFF
        }

        /// <summary>
        /// Covers the two leading 16-bit words of SYSTEM_INFO: the architecture first, then the
        /// reserved word.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct InternalSYSTEM_INFO
        {
            public Architecture wProcessorArchitecture;
            public short wReserved;
        } ;

        /// <summary>
        /// Field order and sizes mirror the Win32 SYSTEM_INFO layout. The IntPtr fields widen with
        /// the process, so the struct matches in both 32- and 64-bit processes.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private struct SYSTEM_INFO
        {
            public InternalSYSTEM_INFO ProcessorInformation;
            public int dwPageSize;
            public IntPtr lpMinimumApplicationAddress;
            public IntPtr lpMaximumApplicationAddress;
            public IntPtr dwActiveProcessorMask;
            public int dwNumberOfProcessors;
            public int dwProcessorType;
            public int dwAllocationGranularity;
            public int dwProcessorLevel;
            public int dwProcessorRevision;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern void GetSystemInfo([Out] out SYSTEM_INFO systemInfo);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        private static extern void GetNativeSystemInfo([Out] out SYSTEM_INFO systemInfo);

        public ushort OSArchitecture()
        {
            SYSTEM_INFO info;
            // GetNativeSystemInfo reports the OS's own architecture even from a 32-bit process
            // under WOW64, where GetSystemInfo would report x86.
            GetNativeSystemInfo(out info);
            return (ushort)info.ProcessorInformation.wProcessorArchitecture;
        }
    }
}
