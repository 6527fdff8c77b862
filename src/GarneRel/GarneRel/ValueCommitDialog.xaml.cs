/*
 * Input dialog that asks for one value, converts the typed text to the requested type and returns
 * it when confirmed. Show builds a ViewModel and a view on the UI dispatcher, waits for the lock
 * shared with MessageDialog, and shows the view through DialogHost. The result is the view model's
 * Value when the dialog closes with true, and null otherwise, including when the token is
 * cancelled. The nested ViewModel converts on every edit of Text, with a supplied converter or
 * with Convert.ChangeType, and exposes conversion failures through INotifyDataErrorInfo.
 */
using MaterialDesignThemes.Wpf;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace Zalmerix.GarneRel
{
    /// <summary>
    /// ValueCommitDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class ValueCommitDialog : UserControl
    {
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public ValueCommitDialog()
        {
            // Leaves DataContext unset; only the other constructor attaches a ViewModel.
            this.InitializeComponent();
        }

        /// <summary>
        /// ViewModel付コンストラクタ
        /// </summary>
        public ValueCommitDialog(ViewModel vm)
        {
            // DataContext is set before InitializeComponent, so the bindings built from XAML find
            // the view model at once.
            this.DataContext = vm;
            this.InitializeComponent();
        }

        /// <summary>
        /// 値入力ダイアログを表示し、確定された値を返します。キャンセル時はnull。
        /// </summary>
        public static async Task<object> Show(string caption, object? initValue, Type type, Func<string, object?> validator, Func<object?, string> formatter, CancellationToken token)
        {
            // Invoke on the UI dispatcher returns the Task of the async lambda, which the outer
            // await then awaits, so view creation and DialogHost run on the UI thread from any
            // calling thread.
            return await Application.Current.Dispatcher.Invoke(async () =>
            {
                // Waits, with the token, on the lock shared with MessageDialog, so this dialog
                // does not open while another holder has it.
                using (await MessageDialog.DialogLock.LockAsync(token))
                {
                    var vm = new ViewModel(caption, initValue, type, validator, formatter);
                    var view = new ValueCommitDialog(vm);
                    // Cancellation presses Cancel in code, on the view's dispatcher whatever thread
                    // cancels, and against the button so that it reaches the dialog whatever has
                    // focus. Cancel's parameter is not true, so the result becomes null. The
                    // registration ends when the dialog closes, so a later cancel does not touch
                    // the closed view.
                    using (token.Register(() => view.Dispatcher.BeginInvoke(new Action(() =>
                        DialogHost.CloseDialogCommand.Execute(view.CloseButton.CommandParameter, view.CloseButton)))))
                    {
                        // Only a true result confirms; any other close result, including the
                        // cancel path, returns null, as does a confirmed null Value.
                        if (await DialogHost.Show(view) is true) return vm.Value;
                        return null;
                    }
                }
            });
        }

        /// <summary>
        /// Dispalyed時
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Focusing and selecting all text lets the first keystroke replace the initial value.
            ValueInput.Focus();
            ValueInput.SelectAll();
        }

        /// <summary>
        /// State for the dialog's bindings: Text is the edited string, Value is the converted
        /// result, and conversion errors feed INotifyDataErrorInfo.
        /// </summary>
        public class ViewModel : INotifyDataErrorInfo, INotifyPropertyChanged
        {
            private string _text;
            readonly private Func<string, object?>? _converter;
            readonly private Func<object?, string> _formatter;
            private Exception ? error;

            /// <summary>
            /// コンストラクタ
            /// </summary>
            public ViewModel(string caption, object? value, Type type, Func<string, object?>? converter, Func<object?, string>? formatter)
            {
                // With no formatter, null becomes an empty string and any other value its
                // ToString.
                if (formatter is null) formatter = o => o?.ToString() ?? "";
                this.Caption = caption;
                this.Value = value;
                this._converter = converter;
                this._formatter = formatter;
                // The initial text is set on the field, not through Text, so no conversion runs:
                // Value stays the given value and no error exists until the first edit.
                this._text = formatter(value);
                this.Type = type;
            }

            /// <summary>
            /// タイトル
            /// </summary>
            public string Caption { get; }

            /// <summary>
            /// 入力文字列
            /// </summary>
            public string Text
            {
                get => _text;
                set
                {
                    _text = value;
                    this.error = null;
                    try
                    {
                        // With no converter, Convert.ChangeType does the work: for Type int, "12"
                        // gives 12, while "abc" throws and is kept as the error.
                        if (this._converter is not null)
                        {
                            this.Value = this._converter(value);
                        }
                        else
                        {
                            this.Value = Convert.ChangeType(value, this.Type);
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed conversion leaves Value at its last good result; only error
                        // marks the text as invalid.
                        error = ex;
                    }
                    // Tells the binding to query GetErrors for Text again, whether an error was
                    // just set or cleared.
                    this.ErrorsChanged?.Invoke(this, new DataErrorsChangedEventArgs(nameof(Text)));

                    // All four are raised because one edit can change Value, HasErrors and IsValid
                    // together.
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Text)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.Value)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.HasErrors)));
                    PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(this.IsValid)));
                }
            }

            /// <summary>
            /// 確定された値。
            /// 違反している場合はnull。
            /// </summary>
            public object? Value { get; set; }

            /// <summary>
            /// 要求値の型です。
            /// </summary>
            public Type Type { get; }

            /// <inheritdoc/>
            public event EventHandler<DataErrorsChangedEventArgs>? ErrorsChanged;

            public event PropertyChangedEventHandler? PropertyChanged;

            public bool HasErrors => error != null;
            public bool IsValid => !HasErrors;
            public IEnumerable GetErrors(string? propertyName)
            {
                // Errors are reported only for Text, and at most one message, the exception's
                // Message.
                if (propertyName == "Text")
                {
                    if (this.error != null) yield return this.error.Message;
                }
            }
        }
    }
}
