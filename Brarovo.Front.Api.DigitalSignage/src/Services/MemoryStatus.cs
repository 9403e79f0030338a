/*
 * The machine's memory figures from GlobalMemoryStatusEx, for the performance log.
 */
using System.Runtime.InteropServices;

namespace Brarovo.Front.Api.DigitalSignage.Services
{
    [StructLayout(LayoutKind.Sequential)]
    public class MemoryStatus
    {
        private uint length = (uint)Marshal.SizeOf(typeof(MemoryStatus));
        private uint memoryLoad;
        private ulong totalPhys;
        private ulong availPhys;
        private ulong totalPageFile;
        private ulong availPageFile;
        private ulong totalVirtual;
        private ulong availVirtual;
        private ulong availExtendedVirtual;

        /// <summary>Total physical memory in bytes.</summary>
        public ulong TotalPhys => totalPhys;

        public static MemoryStatus CreateInstance()
        {
            var status = new MemoryStatus();
            if (!GlobalMemoryStatusEx(status))
                throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            return status;
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MemoryStatus buffer);
    }
}
