/*
 * Mirrors the field order of the Win32 SYSTEM_INFO structure so that it can be marshaled to and
 * from native code. The names and types follow that native layout, not .NET conventions.
 */
using System;
using System.Runtime.InteropServices;

namespace TelvoVan.Common.Core
{
    /// <summary>
    /// Sequential layout keeps the declaration order, which the native layout depends on.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct _SYSTEM_INFO
    {
        public ushort wProcessorArchitecture;
        public ushort wReserved;
        public uint dwPageSize;
        /// <summary>
        /// IntPtr and UIntPtr fields take the pointer size of the running process.
        /// </summary>
        public IntPtr lpMinimumApplicationAddress;
        public IntPtr lpMaximumApplicationAddress;
        public UIntPtr dwActiveProcessorMask;
        public uint dwNumberOfProcessors;
        public uint dwProcessorType;
        public uint dwAllocationGranularity;
        public ushort wProcessorLevel;
        public ushort wProcessorRevision;
    }
}
