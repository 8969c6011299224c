using System;
using System.Windows.Input;

namespace ImpedRender.Library.ViewModel
{
    /// <summary>
    /// Custom command, which can be bound to any UI control via Command property.
    /// Action to perform is defined within command itself.
    /// Lambda-friendly.
    /// </summary>
    public class DelegateCommand : ICommand
    {
        /// <summary>
        /// The action runs with no parameter, so the value bound to CommandParameter never reaches
        /// it.
        /// </summary>
        private readonly Action call;
        private readonly Func<bool> canCall;

        /// <summary>
        /// Creates command with the given action and optional execution condition.
        /// </summary>
        /// <param name="action">The action to perform.</param>
        /// <param name="canExecute">The function to determine condition in which the command can execute, just use null for "always allow").</param>
        public DelegateCommand(Action action, Func<bool> canExecute = null)
        {
            // Rejected here so that Execute never has to check for a missing action.
            this.call = action ?? throw new ArgumentNullException("action");
            this.canCall = canExecute;
        }

        /// <summary>
        /// Event raised by RaiseCanExecuteChanged() to tell the bound controls
        /// that the result of CanExecute() may have changed.
        /// </summary>
        public event EventHandler CanExecuteChanged;

        /// <summary>
        /// Tells whether the command can be executed in current conditions.
        /// </summary>
        /// <param name="parameter">NOT USED!</param>
        /// <returns>True, if it can be executed, false when it should not be used.</returns>
        public bool CanExecute(object parameter)
        {
            // A null condition means the command is always enabled.
            return canCall == null || canCall();
        }

        /// <summary>
        /// Executes the corresponding action.
        /// </summary>
        /// <param name="parameter">NOT USED!</param>
        public void Execute(object parameter)
        {
            call();
        }

        /// <summary>
        /// Raises CanExecuteChanged event
        /// </summary>
        public void RaiseCanExecuteChanged()
        {
            // Nothing raises this automatically, so callers must invoke it whenever the state read
            // by the condition changes, or bound controls keep their old enabled state.
            CanExecuteChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
