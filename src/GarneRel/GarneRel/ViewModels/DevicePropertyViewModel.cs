/*
 * View model for one device property described by a trait. It holds two copies of the value: a
 * cached one last read from the device, which the getters show, and a pending one that edits and
 * commit commands use. SetDeviceValue overwrites both on the UI dispatcher. The constructor starts
 * reading the value from the parent and, by PropertyType, picks a commit command: write a boolean
 * or a value from the input dialog, send the current time, reuse the parent's reload, or do
 * nothing. Converter and Formatter come from the trait or fall back to Convert.ChangeType and
 * ToString.
 */
using MaterialDesignThemes.Wpf;
using Zalmerix.Support;
using System;
using System.ComponentModel;
using System.Threading.Tasks;
using Zalmerix.GarneRel.Monitors;
using System.Windows;
using System.Runtime.CompilerServices;

namespace Zalmerix.GarneRel.ViewModels
{
    class DevicePropertyViewModel : ViewModelBase
    {
        /// <summary>
        /// PropertyChanged
        /// </summary>
        static readonly PropertyChangedEventArgs e_DeviceValue = new PropertyChangedEventArgs(nameof(DeviceValue));

        /// <summary>
        /// PropertyChanged
        /// </summary>
        static readonly PropertyChangedEventArgs e_DeviceBooleanValue = new PropertyChangedEventArgs(nameof(DeviceBooleanValue));

        /// <summary>
        /// Device側の値
        /// </summary>
        private object? _deviceValue;
        /// <summary>
        /// Last value read from the device; the getters show only cached values, so the screen
        /// reflects the device until a new read arrives.
        /// </summary>
        private object? _deviceValueCached;
        /// <summary>
        /// Pending boolean that the bool commit sends; the setter writes here, not to the cached
        /// copy.
        /// </summary>
        private bool _deviceBooleanValue = false;
        private bool _deviceBooleanValueCached = false;

        /// <summary>
        /// Device側の値
        /// </summary>
        public string DeviceValue
        {
            get => this.Formatter(this._deviceValueCached);
            set
            {
                var v = this.Converter(value);
                // Input that converts to the device's value changes nothing: with cached 10 and
                // text "10" under int, the setter returns; with "12", 12 becomes pending while the
                // getter keeps showing "10". A null cached value never counts as equal.
                if (this._deviceValueCached?.Equals(v) == true) return;
                this._deviceValue = v;
                this.RaisePropertyChanged(e_DeviceValue);
            }
        }

        /// <summary>
        /// Device側の値
        /// </summary>
        public bool DeviceBooleanValue
        {
            get => this._deviceBooleanValueCached;
            set
            {
                // Stores when the value differs from either copy, so toggling back to the device's
                // value still overwrites the pending one.
                if (this._deviceBooleanValue != value || this._deviceBooleanValueCached != value)
                {
                    this._deviceBooleanValue = value;
                    this.RaisePropertyChanged(e_DeviceBooleanValue);
                }
            }
        }



        /// <summary>
        /// デバイスの値をセットする
        /// </summary>
        /// <param name="o">値</param>
        public void SetDeviceValue(object? o)
        {
            // The update is posted, not awaited, so callers on any thread return at once and the
            // fields change only on the UI thread.
            Application.Current.Dispatcher.InvokeAsync(() =>
            {
                // A fresh device value replaces any pending edit, so both copies agree after each
                // read.
                this._deviceValueCached = this._deviceValue = o;
                // The boolean copies change only for bool properties given a bool; otherwise they
                // keep their earlier values.
                if (this.ValueType == typeof(bool) && o is bool b)
                {
                    this._deviceBooleanValueCached = this._deviceBooleanValue = b;
                    this.RaisePropertyChanged(e_DeviceBooleanValue);
                }
                this.RaisePropertyChanged(e_DeviceValue);
            });
        }

        readonly MonitorDevicePropretyTrait trait;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public DevicePropertyViewModel(DeviceViewViewModel parent, MonitorDevicePropretyTrait trait) : base(parent.MessageQueue)
        {
            // Name reads trait, so trait must be set before the read below.
            this.trait = trait;

            // The read is started, not awaited; its result arrives through SetDeviceValue once the
            // task completes.
            parent.GetDevicePropertyAsync(Name).ContinueWith(t => this.SetDeviceValue(t.Result));

            switch (trait.PropertyType)
            {
                // Any type not listed returns here and leaves CommitValueCommand null.
                default:
                    return;
                case PropertyType.CurrentValue: // Cmdリスト
                    // CurrentValue types reuse the parent's reload command.
                    this.CommitValueCommand = parent.ReloadCommand;
                    break;
                case PropertyType.GenericReadWrite: // ReadWriteな値
                case PropertyType.HiddenReadWrite:
                case PropertyType.ProtectedReadWrite:
                case PropertyType.DeviceSerial:
                    // Write commands run through ProtectAsync and take the parent's
                    // SharedExecutionState.
                    this.CommitValueCommand = new AsyncCommand(
                        this.ProtectAsync(async () =>
                        {
                            // Booleans are sent straight from the pending copy, with no dialog and
                            // no confirmation message.
                            if (ValueType == typeof(bool))
                            {
                                await parent.SetDevicePropertyAsync(Name, _deviceBooleanValue);
                            }
                            else
                            {
                                // The dialog starts from the pending value and uses this
                                // property's converter and formatter; the parent's
                                // OnClosedCanceller token can cancel it.
                                var newValue = await ValueCommitDialog.Show(Localizer.Apply(Properties.Resources.InputNewValue, Localizer.Get(Name)), this._deviceValue, ValueType, Converter, Formatter, parent.OnClosedCanceller);
                                // Null means the dialog was dismissed or cancelled, so nothing is
                                // written and no message is shown.
                                if (newValue != null)
                                {
                                    await parent.SetDevicePropertyAsync(Name, newValue);
                                    // The message is queued only after the write completed without
                                    // throwing.
                                    this.MessageQueue?.Enqueue(Localizer.Apply(Properties.Resources.ValueStored, Localizer.Get(Name)));
                                }
                            }
                        }), parent.SharedExecutionState);
                    break;
                case PropertyType.DeviceTime:
                    this.CommitValueCommand = new AsyncCommand(
                        this.ProtectAsync(async () =>
                        {
                            // Sends the current time, not the last value read from the device.
                            await parent.SetDevicePropertyAsync(Name, DateTime.Now);
                            this.MessageQueue?.Enqueue(Properties.Resources.TimeSynchronized);
                        }), parent.SharedExecutionState);
                    break;
                case PropertyType.HiddenReadOnly: // ReadOnlyな値
                case PropertyType.GenericReadOnly: // Write(読み出せない)
                    // HiddenReadOnly and GenericReadOnly get a command that completes at once and does nothing.
                    this.CommitValueCommand = new AsyncCommand(() => Task.FromResult(0));
                    break;
            }
        }



        /// <summary>
        /// Null for property types that fell to the default case in the constructor.
        /// </summary>
        public IAsyncCommand CommitValueCommand { get; }

        /// <summary>
        /// 名称を返します
        /// </summary>
        public string Name => trait.Name;

        /// <summary>
        /// 表示名を返します
        /// </summary>
        public string DisplayName => Localizer.Get(Name);

        public PropertyType PropertyType => trait.PropertyType;

        public Type ValueType => trait.ValueType;

        /// <summary>
        /// デフォルトのコンバータ（文字列から型へ）
        /// </summary>
        /// <param name="s">入力元文字列</param>
        /// <returns>型に応じて変換した値</returns>
        private object? DefaultConverter(string s) => Convert.ChangeType(s, ValueType);

        /// <summary>
        /// 型から文字列に変換する
        /// </summary>
        /// <param name="o">値</param>
        /// <returns>文字列化したもの</returns>
        private string DefaultFormatter(object? o) => o?.ToString() ?? "";

        /// <summary>
        /// 文字列から型に変換する関数
        /// </summary>
        public Func<string, object?> Converter => this.trait.Converter ?? DefaultConverter;

        /// <summary>
        /// 型から文字列に変換する関数
        /// </summary>
        public Func<object?, string> Formatter => this.trait.Formatter ?? DefaultFormatter;

        /// <summary>
        /// 表示するべきかどうかを返します
        /// </summary>
        /// <param name="showHiddenProperties">隠しプロパティを表示するかどうか</param>
        public bool IsShown(bool showHiddenProperties)
        {
            // DeviceSerial falls to default and is never shown, though it has a commit command.
            // HiddenReadWrite is writable but shown only with hidden properties.
            switch (trait.PropertyType)
            {
                case PropertyType.DeviceTime: // 現在時刻のような値
                case PropertyType.CurrentValue: // 独自対応派生値の値
                case PropertyType.GenericReadWrite: // ReadWriteな値
                case PropertyType.GenericReadOnly: // Write(読み出せない)
                case PropertyType.ProtectedReadWrite:
                    // These types are shown whether or not hidden properties are turned on.
                    return true;
                case PropertyType.HiddenReadOnly: // ReadOnlyな値
                case PropertyType.HiddenReadWrite:
                    return showHiddenProperties;
                default:
                    // PropertyType.Ignored
                    return false;
            }
        }
    }
}
