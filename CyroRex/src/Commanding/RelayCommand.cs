/*
 * Wraps an Action<object> as an ICommand whose availability is a settable IsEnabled flag, which
 * starts false.
 */
using System;
using System.Windows.Input;

namespace CyroRex.Commanding
{
    public class RelayCommand : ICommand
    {
        readonly Action<object> _handler;
        bool _isEnabled;

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set
            {
                // Events fire only on a real change, so assigning the same value twice notifies
                // listeners once.
                if (value != _isEnabled)
                {
                    _isEnabled = value;
                    if (IsEnabledChanged != null) IsEnabledChanged(this, EventArgs.Empty);
                    if (CanExecuteChanged != null) CanExecuteChanged(this, EventArgs.Empty);
                }
            }
        }

        public bool CanExecute(object parameter)
        {
            return IsEnabled;
        }

        public event EventHandler CanExecuteChanged;
        public event EventHandler IsEnabledChanged;

        public RelayCommand(Action<object> handler)
        {
            _handler = handler;
        }

        /// <summary>
        /// Execute does not consult IsEnabled; a null handler makes it do nothing.
        /// </summary>
        public void Execute(object parameter)
        {
            if (_handler != null) _handler(parameter);
        }
    }
}
