/*
 * Wraps an action and an optional availability check as a WPF command. The parameter is ignored,
 * and a missing check means the command is always enabled. Listeners re-query only when
 * RaiseCanExecuteChanged is called.
 */
using System;
using System.Windows.Input;

namespace PrivoTo.Scheduler {
	public class DelegateCommand : ICommand {
		public DelegateCommand(Action action, Func<bool> canExecute = null) {
			this.call = action ?? throw new ArgumentNullException(nameof(action));
			this.canCall = canExecute;
		}
		public event EventHandler CanExecuteChanged;

		public bool CanExecute(object parameter) {
			return this.canCall?.Invoke() ?? true;
		}

		public void Execute(object parameter) {
			this.call();
		}

		public void RaiseCanExecuteChanged() {
			this.CanExecuteChanged?.Invoke(this, EventArgs.Empty);
		}

		private readonly Action call;
		private readonly Func<bool> canCall;
	}
}
