using System;
using System.Collections.Generic;

namespace Zalmerix.Support
{
    /// <summary>
    /// プロパティ変更通知代行クラス
    /// </summary>
    /// <remarks>ViewModel等でプロパティ変更通知を出したい場合に使用する。<br/>
    /// 一時的に参照してプロパティ変更通知を出しても良い。
    /// </remarks>
    public class NotifyingProperty : System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary> プロパティ変更通知イベントハンドラ</summary>
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        /// <summary> プロパティ変更通知用メソッド</summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="e">プロパティ変更通知情報</param>
        public void Raise(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // The sender is passed through, so one instance can raise notifications on behalf of
            // another object.
            PropertyChanged?.Invoke(sender, e);
        }

        /// <summary> プロパティ変更通知用メソッド</summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="name">プロパティ名</param>
        public void Raise(object sender, string name)
        {
            PropertyChanged?.Invoke(sender, new System.ComponentModel.PropertyChangedEventArgs(name));
        }

        /// <summary> プロパティ変更通知用メソッド（複数名同時指定）</summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="name0">プロパティ名0</param>
        /// <param name="names">プロパティ名1以降</param>
        public void Raise(object sender, string name0, params string[] names)
        {
            // The handler is read once, so all names go to the same set of subscribers even if
            // subscriptions change during the calls.
            var h = PropertyChanged;
            if (h == null)
            {
                return;
            }
            h(sender, new System.ComponentModel.PropertyChangedEventArgs(name0));
            foreach (var name in names)
            {
                h(sender, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }

        /// <summary> プロパティ変更通知用メソッド（複数名同時指定）</summary>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="name">プロパティ名リスト</param>
        public void Raise(object sender, IEnumerable<string> names)
        {
            // The sequence is enumerated only when there is a subscriber, so a lazy sequence is
            // not evaluated otherwise.
            var h = PropertyChanged;
            if (h == null)
            {
                return;
            }
            foreach (var name in names)
            {
                h(sender, new System.ComponentModel.PropertyChangedEventArgs(name));
            }
        }

        /// <summary> プロパティ変更通知用メソッド</summary>
        /// <remarks>変更前と変更後の値を確認して、同じ場合は通知しない。<br/>
        /// 参照型のオブジェクトでのみ使用可能。
        /// </remarks>
        /// <typeparam name="T">変更するプロパティの型</typeparam>
        /// <param name="store">変更されるプロパティ</param>
        /// <param name="value">新しい値</param>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="name">変更されるプロパティのプロパティ名</param>
        public void SetRaise<T>(ref T store, T value, object sender, string name) where T : class
        {
            // With T constrained to class, == is reference equality. Two distinct but equal
            // strings still raise.
            if (store == value) return;
            store = value;
            Raise(sender, name);
        }

        /// <summary> プロパティ変更通知用メソッド</summary>
        /// <remarks>変更前と変更後の値を確認して、同じ場合は通知しない。<br/>
        /// 参照型のオブジェクトでのみ使用可能。
        /// </remarks>
        /// <typeparam name="T">変更するプロパティの型</typeparam>
        /// <param name="store">変更されるプロパティ</param>
        /// <param name="value">新しい値</param>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="name">変更されるプロパティのプロパティ名リスト</param>
        public void SetRaise<T>(ref T store, T value, object sender, params string[] name) where T : class
        {
            if (store == value) return;
            store = value;
            // The array binds to the IEnumerable overload, so an empty array raises nothing.
            Raise(sender, name);
        }

        /// <summary> プロパティ変更通知用メソッド</summary>
        /// <remarks>変更前と変更後の値を確認して、同じ場合は通知しない。<br/>
        /// 参照型のオブジェクトでのみ使用可能。
        /// </remarks>
        /// <typeparam name="T">変更するプロパティの型</typeparam>
        /// <param name="store">変更されるプロパティ</param>
        /// <param name="value">新しい値</param>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="name">変更されるプロパティのプロパティ名IEnumerable</param>
        public void SetRaise<T>(ref T store, T value, object sender, IEnumerable<string> name) where T : class
        {
            if (store == value) return;
            store = value;
            Raise(sender, name);
        }

        /// <summary> プロパティ変更通知用メソッド</summary>
        /// <remarks>変更前と変更後の値を確認して、同じ場合は通知しない。<br/>
        /// 値型のオブジェクトでのみ使用可能（参照型はこちらを使用すると意図しない結果になるので注意）。
        /// </remarks>
        /// <typeparam name="T">変更するプロパティの型</typeparam>
        /// <param name="store">変更されるプロパティ</param>
        /// <param name="value">新しい値</param>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="name">変更されるプロパティのプロパティ名</param>
        public void SetRaise<T>(ref T store, ref T value, object sender, string name)
        {
            // Uses the type's Equals. A struct without its own override is compared field by field
            // through ValueType.Equals.
            if (store.Equals(value)) return;
            store = value;
            Raise(sender, name);
        }

        /// <summary> プロパティ変更通知用メソッド</summary>
        /// <remarks>変更前と変更後の値を確認して、同じ場合は通知しない。<br/>
        /// 値型のオブジェクトでのみ使用可能（参照型はこちらを使用すると意図しない結果になるので注意）。
        /// </remarks>
        /// <typeparam name="T">変更するプロパティの型</typeparam>
        /// <param name="store">変更されるプロパティ</param>
        /// <param name="value">新しい値</param>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="name">変更されるプロパティのプロパティ名リスト</param>
        public void SetRaise<T>(ref T store, ref T value, object sender, params string[] name)
        {
            if (store.Equals(value)) return;
            store = value;
            Raise(sender, name);
        }

        /// <summary> プロパティ変更通知用メソッド</summary>
        /// <remarks>変更前と変更後の値を確認して、同じ場合は通知しない。<br/>
        /// 値型のオブジェクトでのみ使用可能（参照型はこちらを使用すると意図しない結果になるので注意）。
        /// </remarks>
        /// <typeparam name="T">変更するプロパティの型</typeparam>
        /// <param name="store">変更されるプロパティ</param>
        /// <param name="value">新しい値</param>
        /// <param name="sender">送信元オブジェクト</param>
        /// <param name="name">変更されるプロパティのプロパティ名IEnumerable</param>
        public void SetRaise<T>(ref T store, ref T value, object sender, IEnumerable<string> name)
        {
            if (store.Equals(value)) return;
            store = value;
            Raise(sender, name);
        }
    }
}
