/*
 * Wraps a pair of delegates as an ICommand, so a bound control can run an action and ask whether
 * that action is currently allowed.
 */
using System;
using System.Windows.Input;


namespace RtmFitter
{
    public class DelegateCommand : ICommand
    {
        #region Fields

        private readonly Predicate<object> _canExecute;
        private readonly Action<object> _execute;

        #endregion // Fields

        #region Constructors

        public DelegateCommand(Action<object> execute)
            : this(execute, null)
        {
        }

        public DelegateCommand(Action<object> execute, Predicate<object> canExecute)
        {
            _execute = execute;
            _canExecute = canExecute;
        }

        #endregion // Constructors

        #region ICommand Members

        public bool CanExecute(object parameter)
        {
            // With no predicate supplied, the command reports itself as always executable.
            if (_canExecute == null)
            {
                return true;
            }

            return _canExecute(parameter);
        }

        public event EventHandler CanExecuteChanged;

        public void Execute(object parameter)
        {
            _execute(parameter);
        }

        /// <summary>
        /// Listeners only hear about changes when this is called, because nothing in the class
        /// raises the event by itself. Callers must invoke it after any state change that affects
        /// the predicate, or bound controls keep their old enabled state.
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            if (CanExecuteChanged != null)
            {
                CanExecuteChanged(this, EventArgs.Empty);
            }
        }

        #endregion // ICommand Members
    }
}
