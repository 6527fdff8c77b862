/*
 * A WPF ICommand built from an Action and a predicate. The command parameter is ignored.
 * CanExecuteChanged is forwarded to CommandManager.RequerySuggested, so the predicate is checked
 * again whenever WPF requeries, such as after CommandManager.InvalidateRequerySuggested. Null
 * delegates are rejected when the command is built.
 */
using System;
using System.Windows.Input;

namespace Zalmerix.Support
{
    public class DelegateCommand : ICommand
    {
        private readonly Action body;
        private readonly Func<bool> pred;

        /// <summary>
        /// Does nothing and can always run.
        /// </summary>
        public static DelegateCommand Empty { get; }
            = new DelegateCommand(()=> {});

        /// <summary>
        /// With no predicate given, the command can always run.
        /// </summary>
        public DelegateCommand(Action body) : this(body, ()=>true) {}

        public DelegateCommand(Action body, Func<bool> pred)
        {
            if (body == null)
                throw new ArgumentNullException(nameof(body));
            if (pred == null)
                throw new ArgumentNullException(nameof(pred));
            this.body = body;
            this.pred = pred;
        }

        public void Execute()
        {
            body();
        }

        void ICommand.Execute(object parameter)
        {
            Execute();
        }

        public bool CanExecute()
        {
            return pred();
        }

        bool ICommand.CanExecute(object parameter)
        {
            return CanExecute();
        }

        public event EventHandler CanExecuteChanged {
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
