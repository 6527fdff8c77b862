/*
 * Base for the view models. It gives them property-change notification and wraps command bodies so
 * that exceptions become message dialogs. Protect and ProtectAsync run an action and pass any
 * exception to DefaultCatcher. DefaultCatcher first tries an optional custom handler, then maps
 * known exception types to resource messages. It returns false only for unrecognized exceptions,
 * which the wrapper then rethrows after showing an internal-error message.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;
using System.Windows;
using MaterialDesignThemes.Wpf;
using MadWizard.WinUSBNet;

namespace Zalmerix.GarneRel.ViewModels
{
    class ViewModelBase : System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        protected void RaisePropertyChanged(
            [CallerMemberName] string propertyName = "" )
        {
            this.PropertyChanged?.Invoke(this,
                new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        protected void RaisePropertyChanged(
            System.ComponentModel.PropertyChangedEventArgs e )
        {
            this.PropertyChanged?.Invoke(this, e);
        }

        /// <summary>
        /// Capture(e).Throw() keeps the original stack trace.
        /// </summary>
        protected void Rethrow(Exception e) => ExceptionDispatchInfo.Capture(e).Throw();

        /// <summary>
        /// Checks e itself and then each InnerException in turn. Returns null when no exception in
        /// the chain is of type T.
        /// </summary>
        static T FindInnerExceptionOfType<T>(Exception e) where T : Exception
        {
            while (!ReferenceEquals(e, null))
            {
                if (e is T)
                    return (T) e;
                e = e.InnerException;
            }
            return null;
        }

        /// <summary>
        /// The order of checks matters. EndOfStreamException and FileNotFoundException both derive
        /// from IOException, so they must be tested before the general IOException branch. A
        /// USBException anywhere in the chain turns file-not-found and access-denied cases into
        /// device messages.
        /// </summary>
        async Task<bool> DefaultCatcher(Exception e, Func<Exception, Task<bool>> customHandler)
        {
            if (customHandler != null)
            {
                // A custom handler that returns true stops the default mapping.
                if (await customHandler(e))
                    return true;
            }
            if (e is TimeoutException)
            {
                await ShowMessage(Properties.Resources.OperationTimedOut);
                return true;
            }
            if (e is OperationCanceledException)
            {
                await ShowMessage(Properties.Resources.OperationCanceled);
                return true;
            }
            if (e is ObjectDisposedException
             && FindInnerExceptionOfType<USBException>(e) != null)
            {
                await ShowMessage(Properties.Resources.DeviceLost);
                return true;
            }
            if (e is System.IO.FileNotFoundException)
            {
                if (FindInnerExceptionOfType<USBException>(e) != null)
                {
                    await ShowMessage(Properties.Resources.DeviceNotFound);
                    return true;
                }
                await ShowMessage(Properties.Resources.FileNotFound);
                return true;
            }
            if (e is UnauthorizedAccessException)
            {
                if (FindInnerExceptionOfType<USBException>(e) != null)
                {
                    await ShowMessage(Properties.Resources.ConnectionRefused);
                    return true;
                }
                await ShowMessage(Properties.Resources.AccessDenied);
                return true;
            }
            if (e is System.IO.EndOfStreamException)
            {
                await ShowMessage(Properties.Resources.EndOfStream);
                return true;
            }
            if (e is System.IO.IOException)
            {
                await ShowMessage(Properties.Resources.IOError);
                return true;
            }
            // Unrecognized exceptions show their message with the InternalError prefix. Returning
            // false makes the caller rethrow.
            await ShowMessage(Properties.Resources.InternalError, e.Message);
            return false;
        }

        protected Action Protect(
                            Action a,
                            Func<Exception, Task<bool>> customHandler = null)
        {
            return async () =>
            {
                try
                {
                    a();
                }
                catch (Exception x)
                {
                    if (!await DefaultCatcher(x, customHandler))
                        throw;
                }
            };
        }

        /// <summary>
        /// Wraps an async body. A handled exception completes the task normally, and an unhandled
        /// one faults it after the message is shown.
        /// </summary>
        protected Func<Task> ProtectAsync(
                                Func<Task> a,
                                Func<Exception, Task<bool>> customHandler = null)
            => async () =>
            {
                try
                {
                    await a();
                }
                catch (Exception x)
                {
                    if (!await DefaultCatcher(x, customHandler))
                        throw;
                }
            };

        protected async Task ShowMessage(string text)
            => await MessageDialog.Show(text, MessageBoxButton.OK);

        /// <summary>
        /// Multi-line text starts on its own line. For example, prefix "P" with "a\nb" gives
        /// "P:\na\nb", and with "x" gives "P: x".
        /// </summary>
        protected async Task ShowMessage(string prefix, string text)
            => await MessageDialog.Show(
                        prefix + (text.IndexOf('\n') >= 0 ? ":\n" : ": ") + text,
                        MessageBoxButton.OK);

        protected ViewModelBase(ISnackbarMessageQueue queue)
        {
            MessageQueue = queue;
        }

        public ISnackbarMessageQueue MessageQueue { get; }
    }
}
