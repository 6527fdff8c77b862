// Replacement for MadWizard.WinUSBNet, which no registry here serves: the error of a failed
// WinUSB call, with the call's Win32Exception as its inner exception.
using System;

namespace MadWizard.WinUSBNet
{
    public class USBException : Exception
    {
        public USBException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
