/*
 * Reads the machine's physical memory figures by calling the Windows GlobalMemoryStatusEx function
 * through P/Invoke.
 */
using System.Runtime.InteropServices;

namespace Kiln.Core;

/// <summary>Physical memory through GlobalMemoryStatusEx.</summary>
public static class MemoryStatus
{
    /// <summary>
    /// Sequential layout keeps the fields in declaration order, matching the native structure field
    /// for field.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MEMORYSTATUSEX
    {
        public uint DwLength;
        public uint DwMemoryLoad;
        public ulong UllTotalPhys;
        public ulong UllAvailPhys;
        public ulong UllTotalPageFile;
        public ulong UllAvailPageFile;
        public ulong UllTotalVirtual;
        public ulong UllAvailVirtual;
        public ulong UllAvailExtendedVirtual;
    }

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool GlobalMemoryStatusEx(ref MEMORYSTATUSEX buffer);

    /// <summary>The status, or null with the Win32 error code when the call fails.</summary>
    public static (MEMORYSTATUSEX? Status, int Error) Query()
    {
        // The native function requires DwLength to hold the structure's size before the call.
        var status = new MEMORYSTATUSEX { DwLength = (uint)Marshal.SizeOf<MEMORYSTATUSEX>() };
        // The error code is readable only because the import sets SetLastError, and it is read
        // straight after the call.
        return GlobalMemoryStatusEx(ref status) ? (status, 0) : (null, Marshal.GetLastWin32Error());
    }
}
