// Replacement for MadWizard.WinUSBNet, which no registry here serves: the kernel32, ntdll and
// winusb.dll calls that the replacement's classes make.
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace MadWizard.WinUSBNet
{
    static class WinUsbApi
    {
        public const int ERROR_IO_PENDING = 997;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct USB_INTERFACE_DESCRIPTOR
        {
            public byte bLength;
            public byte bDescriptorType;
            public byte bInterfaceNumber;
            public byte bAlternateSetting;
            public byte bNumEndpoints;
            public byte bInterfaceClass;
            public byte bInterfaceSubClass;
            public byte bInterfaceProtocol;
            public byte iInterface;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct WINUSB_PIPE_INFORMATION
        {
            public int PipeType;
            public byte PipeId;
            public ushort MaximumPacketSize;
            public byte Interval;
        }

        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern SafeFileHandle CreateFile(string fileName, uint access, uint share, IntPtr securityAttributes, uint creation, uint flags, IntPtr templateFile);

        [DllImport("winusb", SetLastError = true)]
        public static extern bool WinUsb_Initialize(SafeFileHandle deviceHandle, out IntPtr interfaceHandle);

        [DllImport("winusb", SetLastError = true)]
        public static extern bool WinUsb_Free(IntPtr interfaceHandle);

        [DllImport("winusb", SetLastError = true)]
        public static extern bool WinUsb_GetAssociatedInterface(IntPtr interfaceHandle, byte associatedInterfaceIndex, out IntPtr associatedInterfaceHandle);

        [DllImport("winusb", SetLastError = true)]
        public static extern bool WinUsb_QueryInterfaceSettings(IntPtr interfaceHandle, byte alternateInterfaceNumber, out USB_INTERFACE_DESCRIPTOR descriptor);

        [DllImport("winusb", SetLastError = true)]
        public static extern bool WinUsb_QueryPipe(IntPtr interfaceHandle, byte alternateInterfaceNumber, byte pipeIndex, out WINUSB_PIPE_INFORMATION pipeInformation);

        [DllImport("winusb", SetLastError = true)]
        public static extern bool WinUsb_ReadPipe(IntPtr interfaceHandle, byte pipeId, IntPtr buffer, int bufferLength, IntPtr lengthTransferred, IntPtr overlapped);

        [DllImport("winusb", SetLastError = true)]
        public static extern bool WinUsb_WritePipe(IntPtr interfaceHandle, byte pipeId, IntPtr buffer, int bufferLength, IntPtr lengthTransferred, IntPtr overlapped);

        [DllImport("ntdll")]
        public static extern int RtlNtStatusToDosError(int status);

        [DllImport("winusb", SetLastError = true)]
        public static extern bool WinUsb_AbortPipe(IntPtr interfaceHandle, byte pipeId);

        /// <summary>
        /// Wraps the last Win32 error, so it must be called right after the call that failed.
        /// </summary>
        public static USBException Error(string message)
        {
            return new USBException(message, new Win32Exception(Marshal.GetLastWin32Error()));
        }
    }
}
