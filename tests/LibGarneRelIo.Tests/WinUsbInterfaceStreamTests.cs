/*
 * WrapException turns a USBException into a stream exception chosen by the Win32 code it finds in
 * the inner chain, and keeps the USBException as the inner exception. Codes 2 and 3 give
 * FileNotFoundException, 5 UnauthorizedAccessException, 6 and 29 to 31 ObjectDisposedException,
 * and 38 EndOfStreamException. Any other code, such as 87, or no Win32Exception at all, gives
 * IOException.
 */
using System;
using System.ComponentModel;
using System.IO;
using MadWizard.WinUSBNet;
using Xunit;
using Zalmerix.IO;

namespace Zalmerix.Tests
{
    public class WinUsbInterfaceStreamTests
    {
        [Theory]
        [InlineData(2, typeof(FileNotFoundException))]
        [InlineData(3, typeof(FileNotFoundException))]
        [InlineData(5, typeof(UnauthorizedAccessException))]
        [InlineData(6, typeof(ObjectDisposedException))]
        [InlineData(29, typeof(ObjectDisposedException))]
        [InlineData(30, typeof(ObjectDisposedException))]
        [InlineData(31, typeof(ObjectDisposedException))]
        [InlineData(38, typeof(EndOfStreamException))]
        [InlineData(87, typeof(IOException))]
        public void Win32CodesMapToStreamErrors(int code, Type expected)
        {
            var usb = new USBException("failed", new Win32Exception(code));
            var e = WinUsbInterfaceStream.WrapException(usb);
            Assert.IsType(expected, e);
            Assert.Same(usb, e.InnerException);
        }

        [Fact]
        public void TheCodeIsFoundDeeperInTheChainOrNotAtAll()
        {
            // The Win32Exception sits two levels down, behind an InvalidOperationException, and is
            // still found.
            var nested = new USBException("failed", new InvalidOperationException("outer", new Win32Exception(5)));
            Assert.IsType<UnauthorizedAccessException>(WinUsbInterfaceStream.WrapException(nested));
            // A null inner exception gives no code, so the result is IOException.
            Assert.IsType<IOException>(WinUsbInterfaceStream.WrapException(new USBException("failed", null)));
        }
    }
}
